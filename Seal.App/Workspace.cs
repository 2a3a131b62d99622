/*
 * Holds the loaded profile and current screen for the UI, routing saves, key generation,
 * decryption, backup and restore through services built in the constructor. Clear and Go increment
 * Generation and dispose any opened message, so a decryption that completes after the user has
 * moved on is discarded. Changed signals screen or result changes, while PropertyChanged is raised
 * only for UserName.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Seal.Core;
using Seal.Cryptography;
using Seal.Storage;

namespace Seal.App;

internal enum Screen
{
  Welcome,
  Home,
  Decrypt,
  Contacts,
  Keys,
  Settings,
  About,
  Backup,
  Restore
}

internal sealed class Workspace : INotifyPropertyChanged, IDisposable
{
  private readonly Protection local;
  private readonly Vault vault;
  private readonly Keys keys;
  private readonly Messages exchange;
  public event PropertyChangedEventHandler? PropertyChanged;
  public event Action? Changed;
  public Profile? User { get; private set; }
  public Profile Profile => User ?? throw new InvalidOperationException();
  public string UserName => User?.Current.Public.Owner.Name ?? "";
  public Screen Current { get; private set; }
  public Opened? Result { get; private set; }
  public int Generation { get; private set; }
  public bool Sensitive { get; set; }

  public Workspace(string folder)
  {
    local = new Protection();
    keys = new Keys(local);
    exchange = new Messages(local);
    vault = new Vault(folder);
    // The vault is disposed here because a failed constructor means Dispose is never called.
    try { User = vault.Load(keys.ValidateProfile); }
    catch { vault.Dispose(); throw; }
    Current = User == null ? Screen.Welcome : Screen.Home;
  }

  public void Clear()
  {
    Generation++;
    Result?.Dispose();
    Result = null;
    Sensitive = false;
  }

  public void Go(Screen target)
  {
    Clear();
    Current = target;
    Changed?.Invoke();
  }

  public void Save(Profile updated, Screen target)
  {
    // The vault save runs first, so User changes only when it did not throw.
    vault.Save(updated, keys.ValidateProfile);
    User = updated;
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName)));
    Go(target);
  }

  public Task<Pair> Generate(Owner owner) =>
    Task.Run(() => keys.Generate(owner));

  public void SaveSettings(Owner owner, Settings settings)
  {
    Profile profile = Profile.Rename(owner) with { Settings = settings };
    Save(profile, Screen.Settings);
  }

  public void SaveContact(Contact contact)
  {
    // Any contact with the same Id is replaced and the list is re-sorted by owner name, so an edit
    // leaves one entry.
    Contact[] people = Profile.Contacts
      .Where(c => c.Id != contact.Id)
      .Append(contact)
      .OrderBy(c => c.Owner.Name)
      .ToArray();
    Save(Profile with { Contacts = people }, Screen.Contacts);
  }

  public void Receive(string message, Func<Bundle, bool> confirm)
  {
    // If Clear runs during decryption or confirm, Generation differs and the result is dropped.
    int attempt = Generation;
    Opened opened = exchange.Decrypt(Profile, message);
    try
    {
      if (!opened.Trusted && !confirm(opened.Sender)) return;
      if (attempt != Generation) return;
      Result = opened;
      Sensitive = true;
      Changed?.Invoke();
    }
    finally
    {
      // Any result not kept, whether declined, stale or interrupted by an exception, is disposed
      // here.
      if (Result != opened) opened.Dispose();
    }
  }

  public byte[] Backup(string password, bool contacts, bool settings)
  {
    // Excluded parts become empty arrays or a fixed default Settings in the exported copy.
    Profile copy = Profile with
    {
      Contacts = contacts ? Profile.Contacts : Array.Empty<Contact>(),
      Groups = contacts ? Profile.Groups : Array.Empty<Group>(),
      Settings = settings ? Profile.Settings : new Settings("System", 100, 5)
    };
    return new Backup(local).Export(copy, password);
  }

  public void Restore(string file, string password)
  {
    // Restore is allowed only while no profile is loaded.
    if (User != null) throw new InvalidOperationException();
    byte[] value = BoundedFile.Read(file, Storage.Backup.Limit);
    Profile restored = new Backup(local).Restore(value, password,
      keys.ValidateProfile);
    Save(restored, Screen.Keys);
  }

  public void Dispose()
  {
    Clear();
    vault.Dispose();
  }
}
