/*
 * Supplies UI text as static properties that look up each name in the assembly's Seal.App.Strings
 * resources on every access, alongside a few fixed constants and literals.
 */
using System.Resources;

namespace Seal.App;

public static class Strings
{
  private static readonly ResourceManager Resources =
      new ResourceManager("Seal.App.Strings", typeof(Strings).Assembly);

  /// <summary>
  /// A missing resource returns the key itself, so Home yields "Home" rather than null.
  /// </summary>
  private static string Get(string name) => Resources.GetString(name) ?? name;

  public const string Edition = "Lite";
  public const string Product = "Seal";
  public const string Badge = "";
  public static string Home => Get(nameof(Home));
  public static string Encrypt => Get(nameof(Encrypt));
  public static string Decrypt => Get(nameof(Decrypt));
  /// <summary>
  /// Reads the Senders key rather than Contacts, so the resource entry must be named Senders.
  /// </summary>
  public static string Contacts => Get("Senders");
  public static string Summary =>
    "Открывайте полученные сообщения и проверяйте подписи. Создание сообщений доступно в Seal Pro.";
  public static string Version => "0.2.1 Preview";
  public static string Keys => Get(nameof(Keys));
  public static string Generator => Get(nameof(Generator));
  public static string Settings => Get(nameof(Settings));
  public static string About => Get(nameof(About));
  public static string Text => Get(nameof(Text));
  public static string Credentials => Get(nameof(Credentials));
  public static string File => Get(nameof(File));
  public static string Offline => Get(nameof(Offline));
  public static string Motto => Get(nameof(Motto));
  /// <summary>
  /// The resource text is a format string with Product as {0}. A stray brace in the translation
  /// makes string.Format throw.
  /// </summary>
  public static string Welcome => string.Format(Get(nameof(Welcome)), Product);
  public static string Clear => Get(nameof(Clear));
  public static string Copy => Get(nameof(Copy));
}
