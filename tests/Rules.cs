/*
 * The rules that the jobs rest on: the clipboard lease, payload checks, recipient resolution and
 * the strict JSON reader.
 */
using System.Text;
using System.Text.Json;
using Seal.Core;

namespace Seal.Tests;

public class Rules
{
  [Fact]
  public void ClipboardLeaseClearsOnceWhenDue()
  {
    ClipboardLease lease = new ClipboardLease();
    int clears = 0;
    // A lease started at 1 000 ms is due at 31 000 and not at 30 999, so it lasts 30 seconds.
    lease.Start(7, 1_000);
    Assert.Equal((false, true), (lease.Due(30_999), lease.Due(31_000)));
    // The callback returns false, so the lease stays due and the clear is tried again.
    lease.ClearIfDue(31_000, 7, () => ++clears < 0);
    Assert.True(lease.Due(31_000));
    lease.ClearIfDue(31_000, 7, () => ++clears > 0);
    // After a clear that returns true the lease ends and is never due again; both attempts called
    // the callback.
    Assert.Equal((false, 2), (lease.Due(long.MaxValue), clears));

    lease.Start(8, 1_000);
    // RequestClear makes the lease due at once, regardless of the time.
    lease.RequestClear();
    Assert.True(lease.Due(0));
    // A token other than the one the lease was started with ends the lease without calling the
    // callback, so clears stays at 2.
    lease.ClearIfDue(0, 9, () => ++clears > 0);
    Assert.Equal((false, 2), (lease.Due(long.MaxValue), clears));

    lease.Start(10, 0);
    lease.Cancel();
    lease.RequestClear();
    // After Cancel, RequestClear has no effect.
    Assert.False(lease.Due(long.MaxValue));
  }

  [Fact]
  public void PayloadKeepsOneKindWithinLimits()
  {
    Payload[] refused =
    [
      Payload.FromText("текст") with { Login = "anna" },
      Payload.FromFile("отчёт.pdf", [1]) with { Text = "текст" },
      Payload.FromText("a\0b"),
      Payload.FromText(new string('x', Payload.TextLimit + 1)),
      Payload.Card("", "", "", "", ""),
      Payload.FromFile("COM1.tar.gz", [1]),
      Payload.FromFile("отчёт.", [1]),
      Payload.FromFile("big.bin", new byte[Payload.FileLimit + 1]),
      new Payload("html", "", "", "", "", "", "", "", []),
    ];
    // Every refused payload fails with InvalidDataException: mixed kinds, a NUL character, sizes
    // over a limit, an empty card, a reserved device name even with extensions, a name ending in a
    // dot and an unknown kind.
    foreach (Payload payload in refused) Assert.Throws<InvalidDataException>(payload.Validate);
    // "console.txt" starts with "con" but is not a reserved name, and a card with only a login is
    // accepted.
    Payload.FromFile("console.txt", [1]).Validate();
    Payload.Card("", "", "anna", "", "").Validate();
  }

  [Fact]
  public void ResolveTakesActiveVerifiedContactsAndCountsSelf()
  {
    Contact good = Contact.Import(Jobs.Sender.Public) with { Verified = true };
    Profile profile = Profile.Create(Jobs.User) with
    {
      Contacts = [good, good with { Id = Guid.NewGuid(), Active = false }, good with { Id = Guid.NewGuid(), Verified = false }]
    };
    // A repeated Id gives one bundle, and passing true appends the user's own public bundle after
    // the contacts.
    Assert.Equal([good.Public, Jobs.User.Public], profile.Resolve([good.Id, good.Id], true));
    foreach (Guid id in new[] { Guid.NewGuid(), profile.Contacts[1].Id, profile.Contacts[2].Id })
      Assert.Throws<InvalidDataException>(() => profile.Resolve([good.Id, id], true));
    Assert.Throws<InvalidDataException>(() => profile.Resolve([], false));
    Profile full = profile with { Contacts = [.. Enumerable.Range(0, 64).Select(_ => good with { Id = Guid.NewGuid() })] };
    // 64 contacts are accepted; adding the user's own bundle makes 65 and is refused.
    Assert.Equal(64, full.Resolve(full.Contacts.Select(c => c.Id), false).Length);
    Assert.Throws<InvalidDataException>(() => full.Resolve(full.Contacts.Select(c => c.Id), true));
  }

  [Theory]
  [InlineData("""{"name":"a","organization":"","email":"","name":"b"}""")]
  [InlineData("""{"name":"a","organization":"","email":"","role":"b"}""")]
  [InlineData("""{"name":"a","organization":""}""")]
  [InlineData("""{"name":null,"organization":"","email":""}""")]
  public void WireReadRefusesLooseJson(string json)
  {
    Assert.Equal(new Owner("a", "", ""), Wire.Read<Owner>("""{"name":"a","organization":"","email":""}"""u8));
    // A duplicate, unknown, missing or null property is each refused, while the exact form above
    // reads into an Owner.
    Assert.ThrowsAny<JsonException>(() => Wire.Read<Owner>(Encoding.UTF8.GetBytes(json)));
  }
}
