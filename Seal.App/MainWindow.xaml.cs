/*
 * The program's window. It opens the Workspace on the user's folder, shows the panel of its current
 * screen on every Changed and joins each panel's buttons to Workspace, Keys and the clipboard of
 * WindowsSession. Every action shows its error in the window instead of closing it. A timer expires
 * copied secrets and hides an opened message after the idle time, and closing disposes both.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Seal.Core;
using Seal.Cryptography;
using Seal.Storage;

namespace Seal.App;

public partial class MainWindow : Window
{
  /// <summary>
  /// Assigned only in the constructor; when the Workspace cannot be opened the constructor returns
  /// before Closed, the timer and the other handlers are attached, so no handler ever sees it
  /// unset.
  /// </summary>
  private readonly Workspace workspace = null!;
  /// <summary>
  /// Ticks once a second on the UI thread; each tick drives clipboard expiry and the idle check in
  /// OnTick.
  /// </summary>
  private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
  /// <summary>
  /// Stays null until SourceInitialized, so every use goes through ?. and a copy or expiry before
  /// then does nothing.
  /// </summary>
  private WindowsSession? session;
  /// <summary>
  /// Time of the last key press or mouse move, in milliseconds from the same TickCount64 clock that
  /// OnTick compares against.
  /// </summary>
  private long input = Environment.TickCount64;
  /// <summary>
  /// The chosen contact's id, kept here because ShowContacts rebuilds the list on every Refresh and
  /// must select the same contact again.
  /// </summary>
  private Guid? selected;

  public MainWindow()
  {
    InitializeComponent();
    try { workspace = new Workspace(Vault.Folder); }
    catch (Exception error)
    {
      // Another running copy holds the lock, or the stored profile failed validation.
      MessageBox.Show(error.Message, Strings.Product, MessageBoxButton.OK, MessageBoxImage.Error);
      // Shutdown does not stop this constructor, so the return below is what keeps the rest of the
      // setup from running.
      Application.Current.Shutdown();
      return;
    }
    (string, Screen)[] links =
    [
      (Strings.Home, Screen.Home), (Strings.Decrypt, Screen.Decrypt), (Strings.Contacts, Screen.Contacts),
      (Strings.Keys, Screen.Keys), (Strings.Settings, Screen.Settings), (Strings.About, Screen.About)
    ];
    // Each iteration deconstructs a fresh screen variable, so every button's command goes to its
    // own screen rather than the last one.
    foreach (var (label, screen) in links)
      Navigation.Children.Add(new Button { Content = label, Command = new Command(() => workspace.Go(screen)) });
    // This edition creates no messages: the button only says where that is offered.
    Button encrypt = new Button { Content = Strings.Encrypt, IsEnabled = false, ToolTip = Strings.Summary };
    ToolTipService.SetShowOnDisabled(encrypt, true);
    Navigation.Children.Add(encrypt);
    // A name change only updates the label; the panels are redrawn through Changed.
    workspace.PropertyChanged += (_, _) => UserLabel.Text = workspace.UserName;
    workspace.Changed += Refresh;
    UserLabel.Text = workspace.UserName;
    // The session is created with ClearMessage so it can take an opened message off the screen and
    // redraw the panels.
    SourceInitialized += (_, _) => session = new WindowsSession(this, ClearMessage);
    // Preview events reach the window before any child control, so every key and mouse move resets
    // the idle clock.
    PreviewKeyDown += (_, _) => input = Environment.TickCount64;
    PreviewMouseMove += (_, _) => input = Environment.TickCount64;
    timer.Tick += OnTick;
    timer.Start();
    Closed += OnClosed;
    // Changed has not fired yet, so the first panel is shown here.
    Refresh();
  }

  private void OnTick(object? sender, EventArgs e)
  {
    // Called every second so a copied secret is removed from the clipboard once its lease is due.
    session?.Expire();
    // Only while an opened message is Sensitive. With IdleMinutes 5 the limit is 300 000 ms, so
    // five minutes without input hides the message.
    if (workspace.Sensitive && workspace.User is { } user &&
      Environment.TickCount64 - input >= user.Settings.IdleMinutes * 60_000L) ClearMessage();
  }

  private void OnClosed(object? sender, EventArgs e)
  {
    // The timer stops first so that no tick can reach the session or the workspace after they are
    // disposed.
    timer.Stop();
    session?.Dispose();
    workspace.Dispose();
  }

  /// <summary>
  /// Takes an opened message off the screen; Clear raises no Changed, so the panels are redrawn here.
  /// </summary>
  private void ClearMessage()
  {
    workspace.Clear();
    Refresh();
  }

  private void Run(Action action)
  {
    // Clears the previous error so that only the latest failure is shown.
    Error.Text = "";
    try { action(); }
    catch (Exception error) { Error.Text = error.Message; }
  }

  private void Refresh()
  {
    // Panels are matched by name: Screen.Contacts shows the element named "ContactsPanel", so
    // every panel in the XAML must follow that pattern.
    foreach (FrameworkElement panel in Panels.Children)
      panel.Visibility = panel.Name == workspace.Current + "Panel" ? Visibility.Visible : Visibility.Collapsed;
    Navigation.Visibility = workspace.User is null ? Visibility.Collapsed : Visibility.Visible;
    // Without a profile there is no key, contact or setting to show, so only the panel switch
    // above applies.
    if (workspace.User is not { } profile) return;
    Apply(profile.Settings);
    ShowResult(profile);
    ShowContacts(profile);
    Bundle own = profile.Current.Public;
    OwnKey.Text = Keys.Export(own);
    OwnFingerprints.Text = Fingerprints(own);
    OwnerName.Text = own.Owner.Name;
    OwnerOrganization.Text = own.Owner.Organization;
    OwnerEmail.Text = own.Owner.Email;
    // First throws if no item's Tag equals the stored theme, so each theme that Settings accepts
    // needs an item here.
    Theme.SelectedItem = Theme.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == profile.Settings.Theme);
    Scale.Text = profile.Settings.Scale.ToString();
    IdleMinutes.Text = profile.Settings.IdleMinutes.ToString();
  }

  private void Apply(Settings settings)
  {
    // Clearing the local values lets the window take its inherited colours again instead of fixed
    // ones.
    if (settings.Theme == "System")
    {
      ClearValue(BackgroundProperty);
      ClearValue(ForegroundProperty);
    }
    else
    {
      bool dark = settings.Theme == "Dark";
      Background = dark ? new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20)) : Brushes.White;
      Foreground = dark ? Brushes.WhiteSmoke : Brushes.Black;
    }
    // Scale is a percentage: 120 gives a factor of 1.2 on both axes.
    Root.LayoutTransform = new ScaleTransform(settings.Scale / 100.0, settings.Scale / 100.0);
  }

  private static string Fingerprints(Bundle bundle) =>
    "Шифрование: " + Keys.Fingerprint(bundle.Enc) + "\nПодпись: " + Keys.Fingerprint(bundle.Sig);

  /// <summary>
  /// Empty parts are skipped, so an Owner of ("Анна", "", "") reads as "Анна" with no stray commas.
  /// </summary>
  private static string Describe(Owner owner) =>
    string.Join(", ", new[] { owner.Name, owner.Organization, owner.Email }.Where(s => s.Length > 0));

  /// <summary>
  /// The async void handler catches its own errors, and the button stays disabled during the await
  /// so a second key pair cannot be started meanwhile.
  /// </summary>
  private async void OnGenerate(object sender, RoutedEventArgs e)
  {
    Error.Text = "";
    GenerateButton.IsEnabled = false;
    try
    {
      Pair pair = await workspace.Generate(new Owner(NewName.Text.Trim(), NewOrganization.Text.Trim(), NewEmail.Text.Trim()));
      // Saving with Screen.Home stores the new profile and moves to the home panel.
      workspace.Save(Profile.Create(pair), Screen.Home);
    }
    catch (Exception error) { Error.Text = error.Message; }
    finally { GenerateButton.IsEnabled = true; }
  }

  private void OnOpenRestore(object sender, RoutedEventArgs e) => workspace.Go(Screen.Restore);

  private void OnOpenWelcome(object sender, RoutedEventArgs e) => workspace.Go(Screen.Welcome);

  private void OnOpenBackup(object sender, RoutedEventArgs e) => workspace.Go(Screen.Backup);

  private void OnChooseBackup(object sender, RoutedEventArgs e)
  {
    OpenFileDialog dialog = new OpenFileDialog();
    if (dialog.ShowDialog(this) == true) RestoreFile.Text = dialog.FileName;
  }

  private void OnRestore(object sender, RoutedEventArgs e) => Run(() =>
  {
    Wire.Check(RestoreFile.Text.Length > 0, "Выберите файл резервной копии.");
    workspace.Restore(RestoreFile.Text, RestorePassword.Password);
    // The password is cleared only after a successful restore; on failure it stays for another
    // try.
    RestorePassword.Clear();
  });

  private void OnDecrypt(object sender, RoutedEventArgs e) => Run(() => workspace.Receive(MessageText.Text, Confirm));

  /// <summary>
  /// Asked only for a sender that is neither the user nor a verified, active contact.
  /// </summary>
  private bool Confirm(Bundle sender) => MessageBox.Show(this,
    "Отправитель не проверен.\n\nИмя: " + sender.Owner.Name + "\nОрганизация: " + sender.Owner.Organization +
    "\nЭлектронная почта: " + sender.Owner.Email + "\nОтпечаток ключа подписи:\n" + Keys.Fingerprint(sender.Sig) +
    "\n\nОткрыть сообщение?", Strings.Product, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

  private void ShowResult(Profile profile)
  {
    ResultView.Children.Clear();
    if (workspace.Result is not { } opened) return;
    // A trusted sender is shown with the details stored in the profile, not the ones carried in
    // the message.
    Owner? trusted = opened.Trusted ? profile.TrustedOwner(opened.Sender) : null;
    Line("Отправитель", trusted is null ? Describe(opened.Sender.Owner) + " (не проверен)" : Describe(trusted));
    Payload data = opened.Data;
    // An unknown kind shows only the sender line and the Clear button.
    switch (data.Kind)
    {
      case "text":
        Line(Strings.Text, data.Text, true);
        break;
      case "credentials":
        ResultView.Children.Add(new TextBlock { Text = Strings.Credentials, FontSize = 16 });
        Line("Ресурс", data.Resource);
        Line("Адрес", data.Address);
        Line("Логин", data.Login, true);
        Line("Пароль", data.Password, true);
        Line("Заметка", data.Note);
        break;
      case "file":
        // "N0" groups thousands, so 5000 bytes shows as "5,000" or similar, depending on the
        // current culture.
        Line(Strings.File, data.FileName + " (" + data.Bytes.Length.ToString("N0") + " байт)");
        ResultView.Children.Add(MakeButton("Сохранить", () =>
        {
          SaveFileDialog dialog = new SaveFileDialog { FileName = data.FileName };
          if (dialog.ShowDialog(this) == true) File.WriteAllBytes(dialog.FileName, data.Bytes);
        }));
        break;
    }
    // Added for every kind, so an opened message can always be taken off the screen by hand.
    ResultView.Children.Add(MakeButton(Strings.Clear, ClearMessage));
  }

  /// <summary>
  /// A labelled read-only value; a copied one goes through the session, so the clipboard clears it.
  /// </summary>
  private void Line(string label, string value, bool copy = false)
  {
    ResultView.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.Bold });
    ResultView.Children.Add(new TextBox { Text = value, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
    // Only text, login and password pass true; the own public key is copied with false in
    // OnCopyKey.
    if (copy) ResultView.Children.Add(MakeButton(Strings.Copy, () => session?.Copy(value, true)));
  }

  private Button MakeButton(string label, Action action)
  {
    Button button = new Button { Content = label };
    // Going through Run puts any failure into the error line instead of closing the window.
    button.Click += (_, _) => Run(action);
    return button;
  }

  private void ShowContacts(Profile profile)
  {
    // Captured before Items.Clear, because clearing raises SelectionChanged, and ShowContact would
    // then set selected to null.
    Guid? keep = selected;
    ContactList.Items.Clear();
    foreach (Contact contact in profile.Contacts)
      ContactList.Items.Add(new ListBoxItem
      {
        Tag = contact,
        Content = Describe(contact.Owner) + (contact.Verified ? " · проверен" : " · не проверен") +
          (contact.Active ? " · активен" : " · отключён")
      });
    // The items are new objects, so the contact is found again by Id; if it was removed nothing is
    // selected and the view is hidden.
    ContactList.SelectedItem = ContactList.Items.Cast<ListBoxItem>().FirstOrDefault(i => ((Contact)i.Tag).Id == keep);
    ShowContact();
  }

  private Contact? Selected => (ContactList.SelectedItem as ListBoxItem)?.Tag as Contact;

  private void OnSelectContact(object sender, SelectionChangedEventArgs e) => ShowContact();

  private void ShowContact()
  {
    Contact? contact = Selected;
    // Updating selected on every selection change is what ShowContacts uses to restore the
    // selection after the next redraw.
    selected = contact?.Id;
    ContactView.Visibility = contact is null ? Visibility.Collapsed : Visibility.Visible;
    if (contact is null) return;
    ContactFingerprints.Text = Fingerprints(contact.Public);
    ContactActive.IsChecked = contact.Active;
    ContactNote.Text = contact.Note;
  }

  private void OnImport(object sender, RoutedEventArgs e) => Run(() =>
  {
    Contact contact = Contact.Import(Keys.Import(ImportText.Text));
    // Set before SaveContact, whose Changed redraws the list, so the imported contact ends up
    // selected.
    selected = contact.Id;
    workspace.SaveContact(contact);
    ImportText.Clear();
  });

  /// <summary>
  /// The with expression makes a changed copy, and SaveContact stores it under the same Id.
  /// </summary>
  private void OnVerify(object sender, RoutedEventArgs e) => Run(() => workspace.SaveContact(Selected! with { Verified = true }));

  private void OnActive(object sender, RoutedEventArgs e) =>
    Run(() => workspace.SaveContact(Selected! with { Active = ContactActive.IsChecked == true }));

  private void OnNote(object sender, RoutedEventArgs e) => Run(() => workspace.SaveContact(Selected! with { Note = ContactNote.Text }));

  private void OnReplace(object sender, RoutedEventArgs e) => Run(() =>
  {
    // Replace keeps the contact but drops its Verified mark, so the new key has to be checked
    // again.
    workspace.SaveContact(Selected!.Replace(Keys.Import(ImportText.Text)));
    ImportText.Clear();
  });

  private void OnRemove(object sender, RoutedEventArgs e) =>
    Run(() => workspace.Save(workspace.Profile.Remove(Selected!.Id), Screen.Contacts));

  private void OnCopyKey(object sender, RoutedEventArgs e) => Run(() => session?.Copy(OwnKey.Text, false));

  private void OnSaveKey(object sender, RoutedEventArgs e) => Run(() =>
  {
    SaveFileDialog dialog = new SaveFileDialog { FileName = workspace.UserName + ".sealkey.txt" };
    if (dialog.ShowDialog(this) == true) File.WriteAllText(dialog.FileName, OwnKey.Text);
  });

  private void OnSaveSettings(object sender, RoutedEventArgs e) => Run(() =>
  {
    // The non-short-circuit & runs both TryParse calls, so scale and idle are both assigned before
    // they are used below.
    bool numbers = int.TryParse(Scale.Text, out int scale) & int.TryParse(IdleMinutes.Text, out int idle);
    Wire.Check(numbers, "Масштаб и время бездействия должны быть числами.");
    workspace.SaveSettings(new Owner(OwnerName.Text.Trim(), OwnerOrganization.Text.Trim(), OwnerEmail.Text.Trim()),
      new Settings((string)((ComboBoxItem)Theme.SelectedItem).Tag, scale, idle));
  });

  private void OnBackup(object sender, RoutedEventArgs e) => Run(() =>
  {
    // The package is built before the dialog opens, so a wrong password fails before any file is
    // chosen; a cancelled dialog discards it.
    byte[] bytes = workspace.Backup(BackupPassword.Password, BackupContacts.IsChecked == true, BackupSettings.IsChecked == true);
    SaveFileDialog dialog = new SaveFileDialog { FileName = "Seal.sealbackup" };
    if (dialog.ShowDialog(this) != true) return;
    File.WriteAllBytes(dialog.FileName, bytes);
    // Cleared only once the file is written; a cancelled dialog keeps the password.
    BackupPassword.Clear();
  });
}
