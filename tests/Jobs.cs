/*
 * One test for each job of the program, run through Workspace as the window joins it. Messages to
 * open come from Seal, a short helper that writes the format Messages.Decrypt reads; sealing
 * belongs to no job of this edition.
 */
using System.Security.Cryptography;
using System.Text;
using Seal.App;
using Seal.Core;
using Seal.Cryptography;
using Seal.Storage;

namespace Seal.Tests;

public class Jobs
{
  /// <summary>
  /// A single Keys instance makes the three key pairs shared by every test and also signs and opens
  /// keys for Seal.
  /// </summary>
  internal static readonly Keys Sealer = new Keys(new Protection());
  internal static readonly Pair User = Sealer.Generate(new Owner("Анна", "", ""));
  internal static readonly Pair Sender = Sealer.Generate(new Owner("Борис", "Почта", "boris@example.org"));
  internal static readonly Pair Other = Sealer.Generate(new Owner("Алла", "", ""));

  /// <summary>
  /// Each call gives a new empty folder, so a Workspace never finds another test's profile or lock.
  /// </summary>
  static string Folder() => Directory.CreateTempSubdirectory("seal-").FullName;

  static Workspace Loaded(Pair pair, string? folder = null)
  {
    Workspace workspace = new Workspace(folder ?? Folder());
    // Saving a new profile with Screen.Home puts the workspace in the state it has after the
    // window's key generation.
    workspace.Save(Profile.Create(pair), Screen.Home);
    return workspace;
  }

  internal static string Seal(Pair from, Payload data, params Bundle[] to)
  {
    // The signature header names the sender's signing key by its Kid, so the reader can match it
    // with the public bundle carried in the body.
    string head = Codec.Url(Wire.Encode(new SignHeader("PS256", "seal-v1", from.Public.Sig.Kid)));
    // The body carries the sender's whole public bundle and the Kid of every recipient's
    // encryption key next to the payload.
    string body = Codec.Url(Wire.Encode(new Body(1, from.Public, [.. to.Select(b => b.Enc.Kid)], data)));
    using RSA signer = Sealer.Private(from, true);
    // RSA-PSS with SHA-256 over the ASCII text "head.body", the same input that is checked when
    // the message is opened.
    byte[] signature = signer.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    byte[] plain = Encoding.ASCII.GetBytes(head + "." + body + "." + Codec.Url(signature));
    // One random 32-byte AES key and a 12-byte IV per message; the 16-byte tag and the same-length
    // ciphertext are filled in by Encrypt.
    byte[] key = RandomNumberGenerator.GetBytes(32), iv = RandomNumberGenerator.GetBytes(12), tag = new byte[16], cipher = new byte[plain.Length];
    Recipient[] recipients = [.. to.Select(b =>
    {
      using RSA rsa = Keys.Open(b.Enc, false);
      // The AES key is wrapped with RSA-OAEP-SHA256 for each recipient's encryption key, so any
      // listed recipient can unwrap it.
      return new Recipient(new Reference(b.Enc.Kid), Codec.Url(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256)));
    })];
    // Bind turns the recipient list into a string that goes into the additional data, so changing
    // a recipient entry or the header breaks the tag.
    string header = Codec.Url(Wire.Encode(new Header("RSA-OAEP-256", "A256GCM", "seal-v1", "JWS"))), aad = Messages.Bind(recipients);
    using (AesGcm aes = new AesGcm(key, 16)) aes.Encrypt(iv, plain, cipher, tag, Encoding.ASCII.GetBytes(header + "." + aad));
    return Codec.Wrap(Wire.Encode(new Envelope(header, recipients, aad, Codec.Url(iv), Codec.Url(cipher), Codec.Url(tag))), "MESSAGE");
  }

  [Fact]
  public async Task CreateProfile()
  {
    string folder = Folder();
    using (Workspace workspace = new Workspace(folder))
    {
      // A folder with no profile starts on Welcome.
      Assert.Equal(Screen.Welcome, workspace.Current);
      // A name of only a space is refused with "Укажите имя.", so blank names are rejected, not
      // only empty ones.
      InvalidDataException empty = await Assert.ThrowsAsync<InvalidDataException>(() => workspace.Generate(new Owner(" ", "", "")));
      Assert.Equal("Укажите имя.", empty.Message);
      workspace.Save(Profile.Create(await workspace.Generate(new Owner("Вера", "", ""))), Screen.Home);
      Assert.Equal((Screen.Home, "Вера"), (workspace.Current, workspace.UserName));
      // While the first Workspace is open a second one on the same folder fails with an
      // IOException.
      Assert.ThrowsAny<IOException>(() => new Workspace(folder));
    }
    using Workspace reopened = new Workspace(folder);
    // After the first Workspace is disposed, reopening the folder restores the Home screen and the
    // saved name.
    Assert.Equal((Screen.Home, "Вера"), (reopened.Current, reopened.UserName));
  }

  [Fact]
  public void OpenMessage()
  {
    using Workspace workspace = Loaded(User);
    workspace.SaveContact(Contact.Import(Sender.Public));
    string message = Seal(Sender, Payload.FromText("Привет"), Other.Public, User.Public);
    Bundle? asked = null;
    // The sender is a contact but not verified, so Confirm is asked with the sender's bundle;
    // answering false leaves Result null.
    workspace.Receive(message, sender => { asked = sender; return false; });
    Assert.Equal((Sender.Public, null), (asked, workspace.Result));
    workspace.Receive(message, _ => true);
    // Opened after a yes but not Trusted, and Sensitive because a message is on screen.
    Assert.Equal(("Привет", false, true), (workspace.Result!.Data.Text, workspace.Result.Trusted, workspace.Sensitive));

    workspace.SaveContact(workspace.Profile.Contacts[0] with { Verified = true });
    // Once the contact is verified, Confirm must not be called at all, which the throwing callback
    // would show.
    workspace.Receive(message, _ => throw new InvalidOperationException("confirm"));
    Assert.True(workspace.Result!.Trusted);
    // Card and file payloads from the verified sender open even though Confirm would say no.
    workspace.Receive(Seal(Sender, Payload.Card("Почта", "mail.example.org", "anna", "секрет", ""), User.Public), _ => false);
    Assert.Equal(("anna", "секрет"), (workspace.Result!.Data.Login, workspace.Result.Data.Password));
    byte[] bytes = RandomNumberGenerator.GetBytes(5000);
    workspace.Receive(Seal(Sender, Payload.FromFile("отчёт.pdf", bytes), User.Public), _ => false);
    Assert.Equal("отчёт.pdf", workspace.Result!.Data.FileName);
    Assert.Equal(bytes, workspace.Result.Data.Bytes);

    Envelope sent = Wire.Read<Envelope>(Codec.Unwrap(message, "MESSAGE", Codec.MessageLimit));
    // Flipping the first base64url letter of the ciphertext between A and B changes one encrypted
    // byte, so the GCM tag no longer matches.
    string altered = Codec.Wrap(Wire.Encode(sent with { Ciphertext = (sent.Ciphertext[0] == 'A' ? "B" : "A") + sent.Ciphertext[1..] }), "MESSAGE");
    Assert.ThrowsAny<CryptographicException>(() => workspace.Receive(altered, _ => true));
    // A message sealed only for Other holds no key for the user and is refused before any
    // decryption.
    InvalidDataException foreign = Assert.Throws<InvalidDataException>(() => workspace.Receive(Seal(Sender, Payload.FromText("Чужое"), Other.Public), _ => true));
    Assert.Equal("В списке получателей нет вашего активного ключа.", foreign.Message);
    workspace.Clear();
    // A Clear during the confirmation wins: the answer is yes, yet no message is left open.
    workspace.Receive(Seal(Other, Payload.FromText("Позже"), User.Public), _ => { workspace.Clear(); return true; });
    Assert.Null(workspace.Result);
  }

  [Fact]
  public void KeepContacts()
  {
    using Workspace workspace = Loaded(User);
    // Export and Import in a row show that a bundle survives its text form.
    Contact boris = Contact.Import(Keys.Import(Keys.Export(Sender.Public)));
    workspace.SaveContact(boris);
    // Saving with the same Id replaces the contact instead of adding a second one.
    workspace.SaveContact(boris with { Verified = true });
    workspace.SaveContact(Contact.Import(Other.Public));
    // Борис was saved first but comes second, so the list does not keep insertion order.
    Assert.Equal(["Алла", "Борис"], workspace.Profile.Contacts.Select(c => c.Owner.Name));
    Contact replaced = workspace.Profile.Contacts[1].Replace(User.Public);
    Assert.False(replaced.Verified);
    // A contact whose key is the user's own is refused, and Replace has already reset Verified.
    Assert.Equal("Этот ключ уже есть в профиле.", Assert.Throws<InvalidDataException>(() => workspace.SaveContact(replaced)).Message);
    workspace.Save(workspace.Profile with { Groups = [new Group("Коллеги", [boris.Id])] }, Screen.Contacts);
    workspace.Save(workspace.Profile.Remove(boris.Id), Screen.Contacts);
    // Removing a contact also drops its Id from every group, so the group stays with no members.
    Assert.Equal(("Алла", 0), (workspace.Profile.Contacts.Single().Owner.Name, workspace.Profile.Groups[0].Members.Length));
  }

  [Fact]
  public void ChangeSettings()
  {
    string folder = Folder();
    using (Workspace workspace = Loaded(User, folder))
    {
      workspace.SaveSettings(new Owner("Анна К.", "", ""), new Settings("Dark", 120, 10));
      // A scale of 200 is refused and the whole save with it, so the name stays "Анна К.".
      Assert.Throws<InvalidDataException>(() => workspace.SaveSettings(new Owner("Анна", "", ""), new Settings("Dark", 200, 10)));
      Assert.Equal("Анна К.", workspace.UserName);
    }
    using Workspace reopened = new Workspace(folder);
    // Both the name and the settings are read back from disk by a new Workspace.
    Assert.Equal(("Анна К.", new Settings("Dark", 120, 10)), (reopened.UserName, reopened.Profile.Settings));
  }

  [Fact]
  public void BackupAndRestore()
  {
    string folder = Folder(), file = Path.Combine(Folder(), "profile.sealbackup");
    using (Workspace workspace = Loaded(User, folder))
    {
      workspace.SaveSettings(new Owner("Анна", "", ""), new Settings("Light", 90, 3));
      workspace.SaveContact(Contact.Import(Sender.Public));
      // Contacts and settings are left out, so a restore must bring back only the key pair.
      File.WriteAllBytes(file, workspace.Backup("пароль", false, false));
      // Restoring over a loaded profile is refused.
      Assert.Throws<InvalidOperationException>(() => workspace.Restore(file, "пароль"));
      // Bytes changed on disk behind the open Workspace make its next save fail instead of
      // overwriting them.
      File.WriteAllBytes(Path.Combine(folder, "profile.sealkey"), [1, 2, 3]);
      Assert.Equal("Профиль на диске изменился. Запись отменена.",
        Assert.Throws<InvalidDataException>(() => workspace.SaveContact(Contact.Import(Other.Public))).Message);
    }
    using Workspace restored = new Workspace(Folder());
    Assert.ThrowsAny<CryptographicException>(() => restored.Restore(file, "не тот"));
    restored.Restore(file, "пароль");
    // After a restore the Keys screen shows, with no contacts and default settings of System, 100
    // and 5.
    Assert.Equal((Screen.Keys, 0, new Settings("System", 100, 5)), (restored.Current, restored.Profile.Contacts.Length, restored.Profile.Settings));
    restored.Receive(Seal(Sender, Payload.FromText("После"), User.Public), _ => true);
    // The restored pair opens a new message for the user, so the private keys came back whole.
    Assert.Equal("После", restored.Result!.Data.Text);
  }

  [Fact]
  public void ShareOwnKey()
  {
    string text = Keys.Export(User.Public);
    Assert.Equal(User.Public, Keys.Import(text));
    // A fingerprint is 16 groups of four uppercase hex digits separated by spaces.
    Assert.Matches("^[0-9A-F]{4}( [0-9A-F]{4}){15}$", Keys.Fingerprint(User.Public.Enc));
    // One letter of the modulus moves on by one: only the last base64 digit of its group changes.
    byte[] json = Wire.Encode(User.Public);
    // Starts 100 bytes into the modulus. A byte at i % 3 == 2 is the last byte of its 3-byte
    // group, and its lowest bit falls only in the fourth base64 digit; letters a to y keep the +1
    // inside the low six bits, so exactly one digit changes.
    int at = Enumerable.Range(json.AsSpan().IndexOf("\"n\":\""u8) + 100, 300).First(i => i % 3 == 2 && json[i] is >= (byte)'a' and < (byte)'z');
    json[at]++;
    string changed = Codec.Wrap(json, "PUBLIC KEY");
    // Exactly one character differs between the two texts, so the import must catch a one-digit
    // change.
    Assert.Single(text.Zip(changed), pair => pair.First != pair.Second);
    Assert.Equal("Отпечаток ключа не совпадает.", Assert.Throws<InvalidDataException>(() => Keys.Import(changed)).Message);
  }
}
