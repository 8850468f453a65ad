/*
 * Runs the modal Revit dialog that signs the user in, checks the licence and shows the right
 * screen inside one fixed card. Gate and Manage both build the window modally; Loaded picks the
 * first screen from the saved Session state, and every sign-in path ends in Check, which hands the
 * server's licence to Decide. Decide either sets allowed and closes the window (gate mode) or
 * swaps in the account, ended or problem screen, while Check itself shows the device-limit screen.
 * One CancellationTokenSource in working is replaced by each request and cancelled by Cancel
 * buttons and by closing. Handlers test IsLoaded after awaiting, so a window closed mid-request
 * stops changing screens.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Account
{
    /// <summary>Signing in, and what the trial and licence mean.</summary>
    public sealed class AccountWindow : Window
    {
        /// <summary>
        /// True when the window was opened to guard an import; Decide then closes it as soon as the
        /// licence allows use, instead of showing the account.
        /// </summary>
        private readonly bool gate;
        /// <summary>
        /// The token source of the request now running; each sign-in or check replaces it, and
        /// Cancel buttons and closing the window cancel whichever is current.
        /// </summary>
        private CancellationTokenSource working;
        /// <summary>
        /// Set only by Decide, in gate mode, when the licence allows use; Gate returns it after the
        /// dialog closes.
        /// </summary>
        private bool allowed;
        /// <summary>
        /// Set by Buy and cleared once Decide sees a bought licence; while true, each return to the
        /// window re-checks the licence quietly.
        /// </summary>
        private bool buying;
        /// <summary>
        /// Guards the Activated handler so a second activation during a running re-check does not
        /// start another.
        /// </summary>
        private bool looking;
        /// <summary>
        /// The last device-limit answer, kept so a later takeover refusal can show the same list of
        /// computers with the reason instead of the offer.
        /// </summary>
        private DeviceLimitException seats;

        /// <summary>
        /// The message shown for failures that are not an AccountException, whose own message is
        /// shown instead.
        /// </summary>
        private const string Unexpected = "Something unexpected got in the way. Try again in a moment.";

        /// <summary>Sign in and show the licence. True once the user can import; False if they closed the window.</summary>
        public static bool Gate(UIApplication app)
        {
            // ShowDialog blocks until the window closes, so allowed is read only after Decide, or
            // the user, has closed it.
            var window = new AccountWindow(app.MainWindowHandle, gate: true);
            window.ShowDialog();
            return window.allowed;
        }

        /// <summary>The ribbon button: sign in if needed, then show how the account stands.</summary>
        public static void Manage(UIApplication app)
        {
            // No result is needed here: the window only shows how the account stands.
            new AccountWindow(app.MainWindowHandle, gate: false).ShowDialog();
        }

        /// <summary>Sign in again.</summary>
        internal static void SignInAgain(UIApplication app) => Manage(app);

        /// <summary>The content, swapped as the screens change. <see cref="Window.Content"/> holds the card around it and the
        /// footer, so the centred white box never moves.</summary>
        private readonly ContentControl body = new ContentControl();

        /// <summary>
        /// The owner handle comes from Revit; a zero handle is skipped so the window can still open
        /// without an owner.
        /// </summary>
        private AccountWindow(IntPtr owner, bool gate)
        {
            // Stored before any screen is built, because ShowSignIn and Decide read it to choose
            // their wording and outcome.
            this.gate = gate;

            Title = "DalriBex account";
            Width = 420;
            // Only the width is fixed; the height follows whichever screen is in the card.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = Ui.Ground;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            Foreground = Ui.Ink;
            // A missing icon must not stop the window opening, so any failure is ignored and the
            // default icon stays.
            try { Icon = Ui.Icon("account", 32); }
            catch (Exception) { }

            if (owner != IntPtr.Zero)
                new WindowInteropHelper(this).Owner = owner;

            // The card wraps the swappable body, so screens change inside it while the frame and
            // footer stay put.
            var card = new Border
            {
                // The same card on every screen: 28 across, 24 top and bottom, and a 14 corner.
                Margin = new Thickness(16, 16, 16, 0),
                Padding = new Thickness(28, 24, 28, 24),
                CornerRadius = new CornerRadius(14),
                Background = Ui.Card,
                BorderBrush = Ui.Line,
                BorderThickness = new Thickness(1),
                Child = body
            };

            var footer = new TextBlock
            {
                Text = "DalriBex for Revit v1.0", Foreground = Ui.Muted, FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 12)
            };

            // The window's content is the card over the footer; only body.Content changes after
            // this.
            Content = Stack(card, footer);

            Loaded += (_, __) =>
            {
                // With no session, sign-in comes first whatever the mode; the licence check
                // follows a successful sign-in.
                if (!Session.SignedIn) { ShowSignIn(); return; }
                // In gate mode the check shows its waiting screen, since there is nothing to show
                // until the server answers.
                if (gate) { Check(); return; }
                // For the ribbon button a saved licence is shown at once, then refreshed quietly
                // so the screen is only replaced if the answer differs or arrives.
                if (Session.Licence != null) ShowAccount(Session.Licence);     // at once, from what was saved, while checking
                // With no saved licence the check is not quiet, so the waiting screen fills the
                // card; this task is not awaited, as Loaded is a plain event.
                Check(quiet: Session.Licence != null);
            };

            // While the buy link is open in the browser, coming back re-checks the licence.
            Activated += async (_, __) =>
            {
                // Only re-checks after Buy has opened the store, while no other re-check runs and
                // a session exists.
                if (!buying || looking || !Session.SignedIn) return;
                looking = true;
                // quiet: true keeps the current screen if the check fails, and looking is cleared
                // even when the check throws.
                try { await Check(quiet: true); } finally { looking = false; }
            };

            // Cancelling lets any awaited sign-in or check end in OperationCanceledException
            // rather than swap screens in a closed window.
            Closed += (_, __) => working?.Cancel();
        }

        // ----- Screens -----

        private void ShowSignIn(string problem = null)
        {
            // Called before the form is built, each time this screen is shown.
            Session.SignInShown();
            // A lapsed session comes straight here, and its note already says the session expired. Showing both stacked the
            // same statement twice.
            bool expired = Session.Expired;
            // The header already shows this exact sentence for an expired session, so a matching
            // problem text is dropped; any other problem still shows beneath the form.
            if (expired && problem == "Sign in again to keep using DalriBex for Revit.") problem = null;

            // Prefills the last email from the session, or leaves it empty when none is known.
            var email = new TextBox { Text = Session.Email ?? "" };
            var password = new PasswordBox();
            // Note collapses itself when problem is null or empty, so the error line takes no
            // space until Say fills it.
            var error = Note(problem, Ui.Danger);
            var signIn = Primary("Sign in");
            var google = Secondary("Continue with Google", GoogleLogo());
            var apple = Secondary("Continue with Apple", AppleLogo());

            // Enter in the password box and the button run the same sign-in; the returned task is
            // discarded, and Run shows any failure itself.
            signIn.Click += (_, __) => SignInWithEmail();
            password.KeyDown += (_, e) => { if (e.Key == Key.Return) SignInWithEmail(); };
            // Enter in the email box only moves focus on to the password.
            email.KeyDown += (_, e) => { if (e.Key == Key.Return) password.Focus(); };
            google.Click += (_, __) => SignInWithBrowser("Google");
            // The provider strings go unchanged to Session.SignInWithBrowser; SignInFailed reports
            // the second one under a shorter name.
            apple.Click += (_, __) => SignInWithBrowser("SignInWithApple");

            var forgot = Ui.Link("Forgot password?", (_, __) => Open("https://www.dalribex.example/login"));
            forgot.HorizontalAlignment = HorizontalAlignment.Right;
            // Only the left margin is kept at zero; Gap is not used because it would keep this
            // element's top margin of 8 anyway.
            forgot.Margin = new Thickness(0, 8, 0, 0);

            // "New to DalriBex? [Create a free account]", centred.
            var intro = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
            intro.Children.Add(new TextBlock { Text = "New to DalriBex? ", Foreground = Ui.Muted, FontSize = 13 });
            // Both links open in the default browser through Open, which only logs if that fails.
            intro.Children.Add(Ui.Link("Create a free account", (_, __) => Open("https://www.dalribex.example/signup?utm_source=revit&utm_medium=plugin&utm_campaign=account")));

            // An expired session gets its own header; otherwise the subtitle says why sign-in is
            // needed, which in gate mode is to import.
            Show(Stack(
                expired ? Header("Your sign in has expired", "Sign in again to keep using DalriBex for Revit.")
                        : Header("Sign in to DalriBex", gate ? "Sign in to import models and open the Library." : "Sign in with your DalriBex account."),
                Gap(Ui.Field(email, "Email"), 18),
                Gap(Ui.Field(password, "Password"), 10),
                forgot,
                error,
                Gap(signIn, 14),
                Or(),
                google,
                Gap(apple, 8),
                intro,
                Gap(Note("Every account gets a 3 day free trial of DalriBex for Revit.", Ui.Muted, centered: true), 10)));

            // Focus is deferred to Input priority so the new controls are in the visual tree
            // first; an empty email field gets focus, otherwise the password does.
            Dispatcher.BeginInvoke(new Action(() => (email.Text.Length == 0 ? (UIElement)email : password).Focus()),
                System.Windows.Threading.DispatcherPriority.Input);

            async Task SignInWithEmail()
            {
                // The email is trimmed only for this emptiness test; the untrimmed text is what is
                // sent.
                if (email.Text.Trim().Length == 0 || password.Password.Length == 0)
                {
                    Say(error, "Enter your email and password.");
                    return;
                }
                // Run disables the button, shows the busy text, and on success continues into
                // Check; failures appear in the error line.
                await Run(signIn, error, "Signing in", token => Session.SignInWithPassword(email.Text, password.Password, token));
            }

            async Task SignInWithBrowser(string provider)
            {
                // The waiting screen's Cancel cancels working, which the next line replaces before
                // the browser flow starts.
                ShowWaiting("Finish signing in in your browser", "When you're done, come back to Revit.");
                try
                {
                    working = new CancellationTokenSource();
                    await Session.SignInWithBrowser(provider, working.Token);
                    // The window is behind the browser by now, so it is raised before the check
                    // shows its result.
                    BringToFront();
                    await Check();
                }
                catch (OperationCanceledException)
                {
                    // A cancel returns to the form; if the window has been closed, nothing is
                    // shown.
                    if (IsLoaded) ShowSignIn();
                }
                catch (AccountException ex)
                {
                    // Server-side refusals are reported and their message shown on a fresh sign-in
                    // form.
                    SignInFailed(provider, ex);
                    BringToFront();
                    ShowSignIn(ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Error("account: browser sign in failed", ex);
                    SignInFailed(provider, ex);
                    if (!IsLoaded) return;
                    BringToFront();
                    // If a session exists despite the failure, the form would be pointless, so a
                    // problem screen with retry is shown instead.
                    if (Session.SignedIn) ShowProblem(Unexpected);
                    else ShowSignIn("DalriBex couldn't finish signing you in. Try again.");
                }
            }
        }

        /// <summary>
        /// Any long wait uses this screen; its Cancel ends whatever request working now belongs to.
        /// </summary>
        private void ShowWaiting(string title, string line)
        {
            var cancel = Secondary("Cancel");
            cancel.Click += (_, __) => working?.Cancel();
            Show(Stack(Header(title, line), Gap(cancel, 18)));
        }

        /// <summary>
        /// Shown only when the window was opened from the ribbon; the licence may be null, and
        /// Describe then says the licence is still being checked.
        /// </summary>
        private void ShowAccount(Licence licence)
        {
            // Whatever the licence says, somebody signed in: show that.
            string name = Session.Name ?? Session.Email ?? "DalriBex account";
            // Name and Email can both be set yet blank, so whitespace also falls back to the
            // generic title.
            if (string.IsNullOrWhiteSpace(name)) name = "DalriBex account";

            // The circle on the purple brand colour, its initial in white.
            var avatar = new StackPanel { Orientation = Orientation.Horizontal };
            // The initial is the first text element of the trimmed name, so a surrogate pair or a
            // letter with combining marks stays whole; the generic fallback keeps this non-empty.
            avatar.Children.Add(new Border
            {
                Width = 48, Height = 48, CornerRadius = new CornerRadius(24), Background = Ui.Purple,
                Child = new TextBlock
                {
                    Text = StringInfo.GetNextTextElement(name.Trim(), 0).ToUpperInvariant(),
                    Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            });
            var who = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            who.Children.Add(new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 280 });
            // The email goes under the name only when it adds something: a name that fell back to
            // the email is not repeated.
            if (Session.Email != null && Session.Email != name)
                who.Children.Add(new TextBlock { Text = Session.Email, Foreground = Ui.Muted, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 280 });
            avatar.Children.Add(who);

            var stack = Stack(avatar);
            // "trial" and "none" both get the meter and the price; any other access, or no
            // licence, gets a single status line.
            var access = licence?.Access;
            if (access == "trial" || access == "none")
            {
                // No licence: the free trial, or the trial is spent. Same meter and offer either way.
                stack.Children.Add(Gap(TrialRefused(licence) ? Status(Describe(licence)) : TrialMeter(licence), 20));
                // licence is not null here, because access only equals "trial" or "none" when a
                // licence exists.
                stack.Children.Add(Offer(licence, licence.Access == "trial" ? "Keep using it after your trial" : "Keep importing with DalriBex for Revit"));
            }
            else
            {
                stack.Children.Add(Gap(Status(Describe(licence)), 20));
            }
            // Checking again re-reads the licence (Session.CheckLicence), so a change made elsewhere shows here without a restart.
            stack.Children.Add(Gap(ReportsBox(), 18));
            // Sign out clears the session and goes straight back to the form; Check runs with its
            // waiting screen.
            stack.Children.Add(Links(("Check again", () => Check()),
                                     ("Manage account", () => Open("https://www.dalribex.example/dashboard/billing")),
                                     ("Sign out", () => { Session.SignOut(); ShowSignIn(); })));
            Show(stack);
        }

        /// <summary>
        /// Reached only in gate mode, when the licence does not allow importing; the header drops
        /// the icon row.
        /// </summary>
        private void ShowEnded(Licence licence)
        {
            // One refused to start a trial on this computer (another account had one here): say why, plainly, not "your trial ended".
            bool refused = TrialRefused(licence);
            // The refused case names the one-trial-per-computer rule rather than an ended trial,
            // and so has no meter.
            var stack = Stack(refused
                ? Header("No free trial on this computer", "This computer has already had an DalriBex for Revit trial on another account.", false)
                : Header("Your free trial has ended", "Import and Library need a licence. Your models keep their place in your projects.", false));
            if (!refused) stack.Children.Add(Gap(TrialMeter(licence), 18));
            stack.Children.Add(Offer(licence, "Keep importing with DalriBex for Revit"));
            stack.Children.Add(Links(("Bought it? Check again", () => Check()), ("Sign out", () => { Session.SignOut(); ShowSignIn(); })));
            Show(stack);
        }

        /// <summary>The account is at its computer limit: lists the computers using it and, unless refused, offers this one the seat.</summary>
        private void ShowDeviceLimit(DeviceLimitException limit, string refused = null)
        {
            // Kept for a later TakeoverLimit answer, which re-shows this list with a reason.
            seats = limit;
            var list = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            // Each device is a name and an optional last-used time; a missing time leaves just the
            // name.
            foreach (var (device, lastUsed) in limit.Devices)
            {
                var lines = new StackPanel();
                lines.Children.Add(new TextBlock { Text = device, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                if (lastUsed is DateTime used)
                    lines.Children.Add(new TextBlock { Text = "Last used " + used.ToLocalTime().ToString("MMM d 'at' h:mm tt", CultureInfo.CurrentCulture), Foreground = Ui.Muted, FontSize = 12.5 });
                list.Children.Add(new Border
                {
                    Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(10),
                    Background = Ui.Ground, Child = lines
                });
            }

            // The first listed device is the one named as being signed out; with an empty list the
            // sentence stays generic.
            string oldest = limit.Devices.Count > 0 ? limit.Devices[0].Item1 : null;
            // Plural by the limit: 1 gives "1 computer", 3 gives "3 computers".
            string line = string.Format("Your account can use DalriBex for Revit on {0} computer{1} at a time.", limit.Limit, limit.Limit == 1 ? "" : "s");
            FrameworkElement action;
            if (refused != null)
            {
                // A refusal replaces the takeover button with its reason in a grey box, and the
                // sentence about signing another computer out is left off.
                action = Status(refused);
            }
            else
            {
                var move = Primary("Use it on this computer instead");
                // takeOver asks the server to move the seat here; the answer goes through Check
                // and Decide like any other.
                move.Click += (_, __) => Check(takeOver: true);
                action = move;
                line += oldest != null ? " Using it here signs out " + oldest + ", the one used least recently." : " Using it here signs out the one used least recently.";
            }

            Show(Stack(
                Header("In use on " + DeviceLimitException.OtherComputers(limit.Devices.Count), line),
                list,
                Gap(action, 10),
                Links(("Check again", () => Check()), ("Sign out", () => { Session.SignOut(); ShowSignIn(); }))));
        }

        /// <summary>
        /// The default title covers licence checks; callers pass their own for clock, takeover and
        /// other problems.
        /// </summary>
        private void ShowProblem(string message, string title = "DalriBex couldn't check your licence")
        {
            var retry = Primary("Try again");
            retry.Click += (_, __) => Check();
            // Retry reruns the full check with its waiting screen.
            Show(Stack(Header(title, message), Gap(retry, 18), Links(("Sign out", () => { Session.SignOut(); ShowSignIn(); }))));
        }

        // ----- What DalriBex knows, and a way to send it -----

        /// <summary>The check-box and its plain statement of what a report holds. A report names what failed, the place, and the
        /// account; it never includes models or projects.</summary>
        private static FrameworkElement ReportsBox()
        {
            // The box starts from the saved setting and writes straight back to it on each change.
            var box = new CheckBox
            {
                IsChecked = Settings.SendReports,
                Content = new TextBlock { Text = "Send error reports to DalriBex", FontSize = 13 },
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            box.Checked += (_, __) => Settings.SendReports = true;
            // Unchecking also calls Reports.Clear, so switching reports off is not only a setting
            // for later.
            box.Unchecked += (_, __) => { Settings.SendReports = false; Reports.Clear(); };

            // The left margin indents the note past the check-box itself.
            var note = new TextBlock
            {
                Text = "Reports say what failed and which account it was. They never include your models or projects.",
                Foreground = Ui.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(21, 3, 0, 0),
            };
            return Stack(box, note);
        }

        // ----- Whether one trial per computer is what refused it -----

        /// <summary>True when the server refused this computer a trial because another account had one here.</summary>
        private static bool TrialRefused(Licence licence) => licence?.TrialRefused == "computer" && licence.TrialEndsAt == null;

        /// <summary>Checks the licence and decides what to show.</summary>
        private async Task Check(bool quiet = false, bool takeOver = false)
        {
            // quiet checks keep the current screen while waiting and on most failures.
            if (!quiet) ShowWaiting("Checking your licence", "One moment.");
            // Replacing working here means a Cancel now stops this check, not an earlier request.
            working = new CancellationTokenSource();
            try
            {
                // takeOver is passed through only from the device-limit screen's button.
                Decide(await Session.CheckLicence(working.Token, takeOver));
            }
            catch (OperationCanceledException) { /* the user gave up waiting, or signed in with another account */ }
            catch (AccountException test) when (test.Code == "SessionExpired" || test.Code == "SignedOut")
            {
                // An expired or signed-out session goes back to the form with the server's
                // message, which ShowSignIn may drop if the header already says it.
                if (IsLoaded) ShowSignIn(test.Message);
            }
            catch (DeviceLimitException limit)
            {
                // The account is at its computer limit: name what is using it and offer the seat.
                if (IsLoaded) ShowDeviceLimit(limit);
            }
            catch (AccountException test) when (test.Code == "TakeoverLimit")
            {
                // The seat cannot be moved again now: name what is using it and say why, without offering the seat.
                if (!IsLoaded) return;
                // With a saved device list, the same screen is shown with the reason; without one,
                // a problem screen explains it.
                if (seats != null) ShowDeviceLimit(seats, test.Message);
                else ShowProblem(test.Message, "DalriBex for Revit can't move to this computer now");
            }
            catch (AccountException test)
            {
                // Offline failures are expected on a disconnected launch and are not reported;
                // other codes are.
                if (test.Code != "Offline") Reports.Add("error", null, "licence check", "AccountException: " + test.Code, null, null, null);
                if (!IsLoaded) return;
                Licence have = Session.Licence;
                // A saved licence that allows use is decided on as if fresh, so an offline user
                // with a valid licence still gets in, or past the gate.
                if (have != null && have.Allows) Decide(have);   // offline with a valid licence: open offline
                else if (!quiet) ShowProblem(test.Message);
            }
            catch (Exception test)
            {
                Log.Error("account: licence check failed", test);
                // Unexpected errors are logged in full and reported after passing through
                // Log.Private and Reports.Clean.
                Reports.Add("error", null, "licence check", Reports.Clean(Log.Private(test)), null, null, null);
                // A quiet check leaves the screen it already shows, such as the saved licence.
                if (IsLoaded && !quiet) ShowProblem(Unexpected);
            }
        }

        // ----- What the user did, and what the outcome was -----

        /// <summary>Reports a sign-in that did not complete. One that simply did not reach the network is no failure (an
        /// offline launch); anything else is.</summary>
        private static void SignInFailed(string how, Exception ex)
        {
            // A sign-in that failed only for lack of a network is not reported.
            if (ex is AccountException r && r.Code == "Offline") return;

            string code = ex is AccountException e ? "AccountException: " + e.Code : Reports.Clean(Log.Private(ex));
            // The browser provider string for the second provider is shortened to "Apple" in the
            // report; other names pass as given.
            Reports.Add("signin", "failed", how == "SignInWithApple" ? "Apple" : how, code, null, null, null);
        }

        /// <summary>Opens the buy page; coming back to the window re-checks the licence.</summary>
        private void Buy()
        {
            // The flag is set before the browser opens, so the first time the window is activated
            // again a quiet re-check runs.
            buying = true;
            Open("https://www.dalribex.example/plugins?buy=1&utm_source=revit&utm_medium=plugin&utm_campaign=licence");
        }

        private void Decide(Licence licence)
        {
            // The window may have been closed while the server answered; showing or closing it
            // again is skipped.
            if (!IsLoaded) return;              // signed out / closed while we were asking

            // Once a bought licence is seen, returning to the window stops triggering re-checks.
            if (licence.Access == "licence") buying = false;

            // A clock that is behind is reported before anything else, even when the licence would
            // allow use.
            if (licence.ClockBehind)
            {
                // Say what to do, rather than that DalriBex is unreachable.
                ShowProblem("Turn on Set time automatically in Windows Settings, under Time and language, then try again.", "Your computer's clock is behind");
                return;
            }
            // An unverified licence is also checked before access, so the gate never opens on it.
            if (licence.Unverified)
            {
                // Say to update, not retry.
                ShowProblem("DalriBex couldn't confirm your licence on this computer. Update DalriBex for Revit, then try again.", "DalriBex couldn't check your licence");
                return;
            }

            // Only here does the gate succeed: allowed is set before Close, so Gate returns true.
            if (gate && licence.Allows)
            {
                allowed = true;
                Close();
                return;
            }

            // In gate mode anything that does not allow importing, trial refused or ended, gets
            // the ended screen with its offer.
            if (gate) ShowEnded(licence);       // asked to import, but nothing covers it
            else ShowAccount(licence);          // opened deliberately: show how the account stands
        }

        // ----- Talking to the server -----

        /// <summary>Runs a sign-in with the button showing that it is busy, then checks the licence. A failure shows under
        /// the form and gives the button back.</summary>
        private async Task Run(Button button, TextBlock error, string busy, Func<CancellationToken, Task> signIn)
        {
            // The original content is kept so a failure can restore it after the busy text.
            var wanted = button.Content;
            button.IsEnabled = false;
            button.Content = busy;
            error.Visibility = Visibility.Collapsed;
            // A new source for this sign-in; Check then replaces it with its own.
            working = new CancellationTokenSource();
            try
            {
                // Sign-in and the licence check run in sequence, so an exception from either lands
                // in the same catch.
                await signIn(working.Token);
                await Check();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Server refusals are expected and not logged; anything else is logged before
                // being reported.
                if (!(ex is AccountException)) Log.Error("account: sign in failed", ex);
                SignInFailed("email", ex);
                // AccountException messages are meant for the user; other failures get a generic
                // line.
                Say(error, ex is AccountException test ? test.Message : "DalriBex couldn't sign you in just now. Try again.");
                button.IsEnabled = true;
                button.Content = wanted;
            }
        }

        // ----- Small helpers -----

        private void BringToFront()          // returned from the browser: the window is behind it by then
        {
            // Skipped once the window has closed.
            if (!IsLoaded) return;
            Activate();
            // Setting Topmost and clearing it at once raises the window above the browser without
            // leaving it always on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>Opens a link in the browser.</summary>
        private static void Open(string url)
        {
            // UseShellExecute hands the address to the shell, which opens the default browser; any
            // failure is logged and the window carries on.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("could not open " + url, ex); }
        }

        /// <summary>
        /// Whole dollars drop the decimals and cents keep up to two digits, invariant so the
        /// separator is a dot: 5000 gives "$50", 4999 gives "$49.99", 5050 gives "$50.5".
        /// </summary>
        private static string Dollars(int cents) =>
            "$" + ((decimal)cents / 100).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>A line of text in a soft grey box.</summary>
        private static Border Status(string text) => new Border
        {
            Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(10), Background = Ui.Ground,
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 }
        };

        /// <summary>The trial: how much is left, as a meter that drains as time runs out.</summary>
        private static FrameworkElement TrialMeter(Licence licence)
        {
            // A trial in progress shows the time left; an ended one shows its end date when known,
            // else just "Ended".
            bool trial = licence?.Access == "trial";
            string when = trial ? TimeLeft(licence.TrialLeft) + " left"
                : licence?.TrialEndsAt is DateTime ended ? "Ended " + ended.ToLocalTime().ToString("MMMM d", CultureInfo.InvariantCulture) : "Ended";

            var heading = new Grid();
            heading.ColumnDefinitions.Add(new ColumnDefinition());
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.Children.Add(new TextBlock { Text = "Free trial", FontSize = 13, FontWeight = FontWeights.SemiBold });

            var status = new TextBlock { Text = when, FontSize = 13, Foreground = Ui.Muted };
            Grid.SetColumn(status, 1);
            heading.Children.Add(status);

            // The share of a 3 day (72 hour) trial that is left. An ended trial drains to nothing.
            double share = trial ? NetFramework.Clamp(licence.TrialLeft.TotalHours / 72, 0.02, 1) : 0;
            var bar = new Grid { Height = 6, Margin = new Thickness(0, 8, 0, 0) };
            // Two star columns split the width by share: 0.5 gives equal halves, and an ended
            // trial gives 0 and 1 so the fill column is empty.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(share, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - share, GridUnitType.Star) });
            var track = new Border { CornerRadius = new CornerRadius(3), Background = Ui.Line };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            // The purple fill sits in the first column only, over the grey track that spans both.
            if (share > 0)
                bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Ui.Purple });

            return Stack(heading, bar);
        }

        /// <summary>The price, with the list price struck out while a deal runs, and the ways to pay for it.</summary>
        private FrameworkElement Offer(Licence licence, string title)
        {
            // Without a licence or its prices, 5000 and 10000 cents are used, which Dollars shows
            // as "$50" and "$100".
            int price = licence?.PriceCents ?? 5000;
            int list = licence?.ListPriceCents ?? 10000;
            // A deal needs both a list price above the price and today's date on or before
            // Config.DealEnds; after that the price shows alone in ink.
            bool deal = list > price && DateTime.Now.Date <= Config.DealEnds;

            var stack = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });

            var prices = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            prices.Children.Add(new TextBlock
            {
                Text = Dollars(price), FontSize = 24, FontWeight = FontWeights.Bold,
                Foreground = deal ? Ui.Danger : Ui.Ink, VerticalAlignment = VerticalAlignment.Center
            });
            if (deal)
            {
                prices.Children.Add(new TextBlock
                {
                    Text = Dollars(list), FontSize = 16, Foreground = Ui.Muted,
                    TextDecorations = TextDecorations.Strikethrough, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                });
                prices.Children.Add(new Border
                {
                    Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(10, 2, 10, 3), CornerRadius = new CornerRadius(10),
                    Background = Ui.Yellow, VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "Limited time deal", FontSize = 12, FontWeight = FontWeights.SemiBold }
                });
            }
            stack.Children.Add(prices);

            // The end date is written out only during a deal.
            string note = string.Format("One time for Version {0}.", 1)
                + (deal ? " Deal ends " + Config.DealEnds.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) + "." : "")
                + " Or use it with a Studio or Design Pro plan.";
            stack.Children.Add(new TextBlock { Text = note, Foreground = Ui.Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

            // Buy and See plans side by side, beneath it.
            var buy = Primary("Buy");
            buy.Height = 40;
            // Buy sets the buying flag so coming back re-checks; See plans just opens a page.
            buy.Click += (_, __) => Buy();
            var plans = Secondary("See plans");
            plans.Height = 40;
            plans.Click += (_, __) => Open("https://www.dalribex.example/pricing?utm_source=revit&utm_medium=plugin&utm_campaign=licence");
            var row = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // A fixed 10 px middle column keeps the two equal buttons apart.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(buy);
            Grid.SetColumn(plans, 2);
            row.Children.Add(plans);
            stack.Children.Add(row);
            return stack;
        }

        private static string TimeLeft(TimeSpan left)
        {
            // Whole days and the remaining hours: 49 hours gives "2 days, 1 hour", 24.5 hours
            // gives "1 day, 0 hours".
            if (left.TotalDays >= 1)
                return string.Format("{0} day{1}, {2} hour{3}", (int)left.TotalDays, (int)left.TotalDays == 1 ? "" : "s", left.Hours, left.Hours == 1 ? "" : "s");
            // Under a day only whole hours show: 2.9 hours gives "2 hours".
            if (left.TotalHours >= 1)
                return string.Format("{0} hour{1}", (int)left.TotalHours, (int)left.TotalHours == 1 ? "" : "s");
            // Anything under an hour, including zero or a negative time, reads "less than an
            // hour".
            return "less than an hour";
        }

        /// <summary>What the licence covers, in words.</summary>
        private static string Describe(Licence licence)
        {
            // A null licence means no answer yet, which is what ShowAccount shows before the first
            // check.
            if (licence == null) return "Checking your licence";
            switch (licence.Access)
            {
                case "licence":  return string.Format("DalriBex for Revit, Version {0}: yours to keep.", 1);
                // The plan name comes from the server and is made readable by Pretty.
                case "plan":     return "DalriBex for Revit is included in your " + Pretty(licence.Plan) + " plan.";
                case "trial":    return "Free trial: " + TimeLeft(licence.TrialLeft) + " left.";
                // Any other access, including "none" or an unknown value, is treated as no trial
                // left, worded by whether the computer was refused.
                default:         return TrialRefused(licence)
                        ? "No free trial on this computer: it already had one on another account. Buy DalriBex for Revit or use it with a Studio or Design Pro plan."
                        : "Your free trial has ended. Buy DalriBex for Revit or use it with a Studio or Design Pro plan.";
            }
        }

        /// <summary>"design_pro" becomes "Design Pro". No plan shows the product name instead.</summary>
        private static string Pretty(string plan)
        {
            // A missing or blank plan falls back to the product name, so the sentence still reads.
            if (string.IsNullOrWhiteSpace(plan)) return "DalriBex";
            string words = plan.Replace('_', ' ').ToLowerInvariant();
            // Lowering first makes title case apply evenly: "DESIGN_PRO" also becomes "Design
            // Pro".
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(words);
        }

        // ----- Building the screen -----

        /// <summary>Replaces the screen inside the card.</summary>
        private void Show(UIElement view) => body.Content = view;

        /// <summary>
        /// Children are added in the given order, top to bottom.
        /// </summary>
        private static StackPanel Stack(params UIElement[] items)
        {
            var panel = new StackPanel();
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        /// <summary>
        /// Only the top margin is replaced; left, right and bottom keep what the element already
        /// had. The element itself is changed and returned, so calls can be nested.
        /// </summary>
        private static FrameworkElement Gap(FrameworkElement element, double top)
        {
            element.Margin = new Thickness(element.Margin.Left, top, element.Margin.Right, element.Margin.Bottom);
            return element;
        }

        /// <summary>A row of the DalriBex, Library and Account icons (34 px each), the title, and a line beneath it.</summary>
        private static StackPanel Header(string title, string line, bool marks = true)
        {
            // marks is false on the ended screen, which keeps just the title and line.
            var result = new StackPanel();
            if (marks)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
                foreach (string name in new[] { "dalribex", "library", "account" })
                {
                    // Icons are loaded at 80 px and drawn at 34 with high-quality scaling, so they
                    // stay sharp.
                    var image = new Image { Width = 34, Height = 34, Margin = new Thickness(0, 0, 4, 0), Source = Ui.Icon(name, 80) };
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                    row.Children.Add(image);
                }
                result.Children.Add(row);
            }
            result.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // A null line leaves the title alone with no gap beneath it.
            if (line != null)
                result.Children.Add(new TextBlock { Text = line, Foreground = Ui.Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            return result;
        }

        /// <summary>
        /// Empty or null text collapses the note so it takes no space; Say later fills it and makes
        /// it visible.
        /// </summary>
        private static TextBlock Note(string text, Brush color, bool centered = false) => new TextBlock
        {
            Text = text ?? "", Foreground = color, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0), Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible
        };

        /// <summary>
        /// The error line is reused: a new message replaces the old one.
        /// </summary>
        private static void Say(TextBlock note, string text)
        {
            note.Text = text;
            note.Visibility = Visibility.Visible;
        }

        private static Button Primary(string text)
        {
            // IsDefault stays false, so Enter is left to the text boxes' own KeyDown handlers.
            var button = new Button { Content = text, Height = 42, FontSize = 14, FontWeight = FontWeights.SemiBold, IsDefault = false };
            Ui.StylePrimary(button);
            return button;
        }

        private static Button Secondary(string text)
        {
            var button = new Button { Content = text, Height = 42, FontSize = 14, FontWeight = FontWeights.SemiBold };
            Ui.StyleSecondary(button);
            return button;
        }

        /// <summary>A secondary button with a logo beside its words.</summary>
        private static Button Secondary(string text, FrameworkElement logo)
        {
            // The plain button is built first for its size and style; its text content is then
            // replaced by the logo row.
            var button = Secondary(text);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            logo.Margin = new Thickness(0, 0, 10, 0);
            row.Children.Add(logo);
            row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            button.Content = row;
            // Since the content is now a panel, the automation name gives assistive tools the
            // visible words.
            AutomationProperties.SetName(button, text);     // the words it shows, so a screen reader reads them, not the logo
            return button;
        }

        /// <summary>Google's mark, in its brand colours.</summary>
        private static FrameworkElement GoogleLogo() => Logo(48,
            ("#EA4335", "M24 9.5c3.54 0 6.71 1.22 9.21 3.6l6.85-6.85C35.9 2.38 30.47 0 24 0 14.62 0 6.51 5.38 2.56 13.22l7.98 6.19C12.43 13.72 17.74 9.5 24 9.5z"),
            ("#4285F4", "M46.98 24.55c0-1.57-.15-3.09-.38-4.55H24v9.02h12.94c-.58 2.96-2.26 5.48-4.78 7.18l7.73 6c4.51-4.18 7.09-10.36 7.09-17.65z"),
            ("#FBBC05", "M10.53 28.59c-.48-1.45-.76-2.99-.76-4.59s.27-3.14.76-4.59l-7.98-6.19C.92 16.46 0 20.12 0 24c0 3.88.92 7.54 2.56 10.78l7.97-6.19z"),
            ("#34A853", "M24 48c6.48 0 11.93-2.13 15.89-5.81l-7.73-6c-2.15 1.45-4.92 2.3-8.16 2.3-6.26 0-11.57-4.22-13.47-9.91l-7.98 6.19C6.51 42.62 14.62 48 24 48z"));

        /// <summary>Apple's mark, in the ink colour.</summary>
        private static FrameworkElement AppleLogo() => Logo(24,
            (null, "M18.71 19.5c-.83 1.24-1.71 2.45-3.05 2.47-1.34.03-1.77-.79-3.29-.79-1.53 0-2 .77-3.27.82-1.31.05-2.3-1.32-3.14-2.53C4.25 17 2.94 12.45 4.7 9.39c.87-1.52 2.43-2.48 4.12-2.51 1.28-.02 2.5.87 3.29.87.78 0 2.26-1.07 3.8-.91.65.03 2.47.26 3.64 1.98-.09.06-2.17 1.28-2.15 3.81.03 3.02 2.65 4.03 2.68 4.04-.03.07-.42 1.44-1.38 2.83M13 3.5c.73-.83 1.94-1.46 2.94-1.5.13 1.17-.34 2.35-1.04 3.19-.69.85-1.83 1.51-2.95 1.42-.15-1.15.41-2.35 1.05-3.11z"));

        /// <summary>A mark drawn from paths on a square of the given units, scaled to 18 px. Each part has its own fill
        /// (null is Ui.Ink).</summary>
        private static FrameworkElement Logo(double units, params (string fill, string path)[] parts)
        {
            // The canvas is the drawing's own square (48 units for the first logo, 24 for the
            // second) and the Viewbox scales it down to 18 px.
            var pad = new Canvas { Width = units, Height = units };
            foreach (var part in parts)
                pad.Children.Add(new Path { Fill = part.fill == null ? Ui.Ink : Ui.Hex(part.fill), Data = Geometry.Parse(part.path) });
            return new Viewbox { Width = 18, Height = 18, Child = pad, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>The "or" that parts the sign-in button from the two browser ones.</summary>
        private static Grid Or()
        {
            // Lines in the two star columns stretch equally on either side of the auto-sized word.
            var row = new Grid
            {
                Margin = new Thickness(0, 18, 0, 14),
                ColumnDefinitions = {
                    new ColumnDefinition(),
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition()
                }
            };
            // The first line needs no column set, since it sits in column 0 by default.
            row.Children.Add(new Border { Height = 1, Background = Ui.Line, VerticalAlignment = VerticalAlignment.Center });
            var word = new TextBlock { Text = "or", Foreground = Ui.Muted, FontSize = 12, Margin = new Thickness(12, 0, 12, 0) };
            var line = new Border { Height = 1, Background = Ui.Line, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(word, 1);
            Grid.SetColumn(line, 2);
            row.Children.Add(word);
            row.Children.Add(line);
            return row;
        }

        /// <summary>Centred links with a faint middot between them.</summary>
        private static WrapPanel Links(params (string text, Action action)[] links)
        {
            // A WrapPanel lets the links wrap onto a second centred line if they do not fit the
            // card.
            var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
            for (int i = 0; i < links.Length; i++)
            {
                // A separator goes before every link but the first.
                if (i > 0) panel.Children.Add(new TextBlock { Text = "  ·  ", Foreground = Ui.Muted, FontSize = 13 });
                // The action is copied to a local inside the loop so each click runs its own
                // link's action; reading links[i] inside the handler would use i after the loop
                // had ended.
                var action = links[i].action;
                panel.Children.Add(Ui.Link(links[i].text, (_, __) => action()));
            }
            return panel;
        }
    }
}
