using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Ralmetec.Revit.Import
{
    // Something that takes a while holds up Revit itself: Revit's single thread waits until
    // the work is done before it can repaint, so nothing - a window, a dialog - shows up until
    // it finishes. So the work runs on a thread of its own, and only if it is still running after
    // a beat does a small window appear, which is the user's one way out. The beat is brief, and
    // a window that appeared and went again would look odder than a pause.
    internal static class Busy
    {
        public static T Run<T>(string title, string line, Func<CancellationToken, T> work)
        {
            using (var cancel = new CancellationTokenSource())
            {
                var task = Task.Run(() => work(cancel.Token));
                // Work that finishes within 400 ms never shows a window at all. The wait handle
                // does not throw, so a quick failure or cancellation comes out of GetResult below as itself.
                if (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(400)))
                {
                    var window = new BusyWindow(title, line, cancel);
                    // The window is finished however the task ends, whether by result, fault or
                    // cancellation.
                    task.ContinueWith(_ => window.Dispatcher.BeginInvoke(new Action(window.Finish)));
                    window.ShowDialog(); // blocks only this window's own dispatcher loop
                    // The window closed while the task still runs, which only the Cancel button or
                    // closing the window causes.
                    if (!task.IsCompleted)
                    {
                        cancel.Cancel();
                        // Nobody will read this task again, so a conversion that goes on to
                        // fail afterwards leaves an exception with nothing to be observed
                        // by, which logs as an unobserved task exception rather than the
                        // user's own cancellation.
                        task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        throw new OperationCanceledException();
                    }
                }
                // GetResult rethrows the original exception rather than wrapping it in an
                // AggregateException.
                return task.GetAwaiter().GetResult(); // carries any exception from the work out intact
            }
        }

        // Waits for a process the way Process.WaitForExit cannot: with a deadline, and with the
        // user's Cancel passed through. Reads the process's two output streams while waiting,
        // or the process can block on a full pipe and look hung all on its own.
        public static (int Code, string Out, string Err) WaitOrKill(Process process, TimeSpan timeout, CancellationToken cancel, string what)
        {
            // Both reads start before the wait so that neither pipe can fill while the other is
            // drained.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            var clock = Stopwatch.StartNew();
            // Polls every 200 ms so that Cancel and the deadline are noticed within that time.
            while (!process.WaitForExit(200))
            {
                if (cancel.IsCancellationRequested || clock.Elapsed >= timeout)
                {
                    try { NetFramework.Kill(process, true); }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
                    {
                        // Exited between the check above and the kill.
                    }
                    // When the user cancelled, that wins over the timeout, even if both apply.
                    cancel.ThrowIfCancellationRequested();
                    throw new TimeoutException($"{what} took longer than {timeout.TotalMinutes:0} minutes, so it was stopped.");
                }
            }
            // WaitForExit(timeout) returns before the output has been flushed; the
            // parameterless overload waits for that too.
            process.WaitForExit();
            // The reads are complete once the parameterless wait has returned, so Result does not
            // block here.
            return (process.ExitCode, output.Result, error.Result);
        }

        public static (int Code, string Out, string Err) RunProcess(string exe, TimeSpan timeout, CancellationToken cancel,
            params string[] arguments)
        {
            return RunProcess(exe, timeout, cancel, null, arguments);
        }

        // The same, with the process's environment grown by the entries given.
        public static (int Code, string Out, string Err) RunProcess(string exe, TimeSpan timeout, CancellationToken cancel,
            System.Collections.Generic.IDictionary<string, string> environment, params string[] arguments)
        {
            // Redirecting the streams requires UseShellExecute to be false.
            var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            if (environment != null)
            {
                foreach (var entry in environment)
                {
                    // A given entry replaces any variable of the same name the process would
                    // otherwise inherit.
                    info.Environment[entry.Key] = entry.Value;
                }
            }
            DotNetRuntime.Use(info);
            using (Process process = Process.Start(info))
            {
                // The executable's bare name, such as "blender", is what the timeout message
                // shows.
                return WaitOrKill(process, timeout, cancel, System.IO.Path.GetFileNameWithoutExtension(exe));
            }
        }

        private static Border Card(string title, TextBlock line)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(line);
            stack.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6, Foreground = Ui.Purple, Background = Ui.Line, BorderThickness = new Thickness(0) });
            return new Border
            {
                Margin = new Thickness(16),
                Padding = new Thickness(24, 20, 24, 20),
                CornerRadius = new CornerRadius(14),
                Background = Ui.Card,
                BorderBrush = Ui.Line,
                BorderThickness = new Thickness(1),
                Child = stack
            };
        }

        // A status window that runs its own message loop on a thread of its own, so it
        // stays responsive while Revit's own thread is busy, until it is disposed.
        public static Status Show(string title, string line)
        {
            return new Status(title, line);
        }

        public sealed class Status : IDisposable
        {
            private readonly ManualResetEventSlim ready = new ManualResetEventSlim();
            private volatile bool finished;
            private System.Windows.Threading.Dispatcher dispatcher;
            private TextBlock text;
            private System.Windows.Window window;

            // extend, when given, adds to the window on its own thread before it is shown.
            internal Status(string title, string line, Action<System.Windows.Window, TextBlock> extend = null)
            {
                IntPtr revit = Process.GetCurrentProcess().MainWindowHandle;
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                        text = new TextBlock { Text = line, Foreground = Ui.Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) };
                        window = new System.Windows.Window
                        {
                            Title = "DalriBex",
                            Width = 380,
                            SizeToContent = SizeToContent.Height,
                            ResizeMode = ResizeMode.NoResize,
                            // No taskbar entry of its own.
                            ShowInTaskbar = false,
                            // Not activated, so Revit keeps the keyboard it had, and topmost, so
                            // it is not hidden behind Revit.
                            ShowActivated = false,
                            Topmost = true,
                            Background = Ui.Ground,
                            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                            Foreground = Ui.Ink,
                            Content = Card(title, text)
                        };
                        try { window.Icon = Ui.Icon("dalribex", 32); } catch (Exception) { }
                        // Closing is refused until Dispose, so the status window cannot be
                        // dismissed by the user.
                        window.Closing += (_, e) => { e.Cancel = !finished; };
                        Place(window, revit);
                        if (extend != null) extend(window, text);
                        window.Show();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("status window failed", ex);
                    }
                    finally
                    {
                        // Set even when building the window failed, so the constructor and Dispose
                        // do not sit out the full wait.
                        ready.Set();
                    }
                    // Without a window there is nothing to pump, and the thread simply ends.
                    if (window != null)
                    {
                        System.Windows.Threading.Dispatcher.Run();
                    }
                });
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                // A background thread cannot keep Revit's process alive if Dispose is never
                // reached.
                thread.IsBackground = true;
                thread.Name = "DalriBex status";
                thread.Start();
                // Waits at most 2 seconds for the window; the caller carries on either way.
                ready.Wait(2000);
            }

            public void Say(string line)
            {
                // Lines sent before the window is ready are dropped.
                if (dispatcher != null && text != null)
                {
                    dispatcher.BeginInvoke(new Action(() => text.Text = line));
                }
            }

            public void Dispose()
            {
                finished = true;
                // If the window has not finished opening the Close below would run before the
                // dispatcher exists, do nothing, and leave the window behind with nobody left
                // to close it.
                ready.Wait(2000);
                var d = dispatcher;
                if (d == null) return;
                d.BeginInvoke(new Action(() =>
                {
                    try { window?.Close(); } catch (Exception) { }
                    // Shutting the dispatcher down ends Dispatcher.Run, and with it the thread.
                    d.InvokeShutdown();
                }));
            }

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool GetWindowRect(IntPtr hwnd, out Bounds rect);

            // The DPI Revit's own window is drawn at, not the primary monitor's: Revit is
            // per-monitor DPI aware, and on somebody's second screen its position is in that
            // screen's pixels.
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern uint GetDpiForWindow(IntPtr hwnd);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool IsIconic(IntPtr hwnd);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool IsWindowVisible(IntPtr hwnd);

            // Over Revit's own window when there is one to place it on, centred on the
            // screen otherwise.
            private static void Place(System.Windows.Window window, IntPtr revit)
            {
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                try
                {
                    // Centred on the screen when Revit's window is minimised, hidden or
                    // cannot be measured.
                    if (revit == IntPtr.Zero || IsIconic(revit) || !IsWindowVisible(revit) ||
                        !GetWindowRect(revit, out Bounds bounds))
                    {
                        return;
                    }
                    // 96 DPI is scale 1, so a window at 144 DPI gives 1.5. A failed call returns
                    // 0, which the next line turns away.
                    double dpi = GetDpiForWindow(revit) / 96.0;
                    if (dpi <= 0) return;
                    window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                    // Pixels are divided by the scale to get WPF units. For bounds 0 to 3000 at
                    // 1.5 that is 1000, minus half of 380 gives Left 810.
                    window.Left = (bounds.Left + bounds.Right) / 2.0 / dpi - window.Width / 2.0;
                    // The top sits 72% of the way down Revit's window, raised by 90 units.
                    window.Top = (bounds.Top + (bounds.Bottom - bounds.Top) * 0.72) / dpi - 90;
                }
                catch (Exception)
                {
                    window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                }
            }

            private struct Bounds
            {
                public int Left, Top, Right, Bottom;
            }
        }

        // A determinate progress window for work that runs on Revit's own thread in steps, on a
        // thread of its own as the status window is; its Stop button is offered where stopping is
        // safe.
        public static Progress Begin(string title, string line)
        {
            return new Progress(title, line);
        }

        public sealed class Progress : IDisposable
        {
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            private readonly Status status;
            private ProgressBar bar;
            private Button button;
            private double next;

            internal Progress(string title, string line)
            {
                status = new Status(title, line, (window, text) =>
                {
                    var stack = (StackPanel)((Border)window.Content).Child;
                    // The card's bar runs without end; this one shows how far the work is.
                    bar = (ProgressBar)stack.Children[2];
                    bar.IsIndeterminate = false;
                    bar.Maximum = 1;
                    button = new Button { Content = "Stop", Height = 38, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 0), IsEnabled = false };
                    Ui.StyleSecondary(button);
                    button.Click += (_, __) => { stop.Cancel(); button.IsEnabled = false; text.Text = "Stopping at the next safe point."; };
                    stack.Children.Add(button);
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    // The status window refuses to close until the work is done; closing it asks
                    // the work to stop.
                    window.Closing += (_, e) => { if (e.Cancel && button.IsEnabled) stop.Cancel(); };
                    // Between reports the bar creeps towards the next one, never reaching it.
                    var creep = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                    creep.Tick += (_, __) => { if (bar.Value < next) bar.Value += (next - bar.Value) * 0.02; };
                    creep.Start();
                });
            }

            // The work is at the first value (0 to 1) and will next report at the second; a line
            // replaces the one shown.
            public void Report(double at, double nextAt, string line = null)
            {
                next = Math.Max(at, nextAt);
                if (bar == null) return;
                bar.Dispatcher.BeginInvoke(new Action(() => bar.Value = at));
                if (line != null) status.Say(line);
            }

            // Runs the work on a worker, with Stop offered and handed to it as its cancellation,
            // and gives back its result.
            public T Run<T>(Func<CancellationToken, T> work)
            {
                CanStop(true);
                try
                {
                    var task = Task.Run(() => work(stop.Token));
                    return task.GetAwaiter().GetResult();
                }
                finally { CanStop(false); }
            }

            // Whether the Stop button is offered.
            public void CanStop(bool can)
            {
                if (button == null) return;
                button.Dispatcher.BeginInvoke(new Action(() => button.IsEnabled = can && !stop.IsCancellationRequested));
            }

            // Ends the work here when Stop was pressed.
            public void StopHere()
            {
                stop.Token.ThrowIfCancellationRequested();
            }

            public void Dispose() => status.Dispose();
        }

        private sealed class BusyWindow : System.Windows.Window
        {
            private bool done;

            public BusyWindow(string title, string line, CancellationTokenSource cancel)
            {
                Title = "DalriBex";
                Width = 380;
                SizeToContent = SizeToContent.Height;
                ResizeMode = ResizeMode.NoResize;
                // CenterOwner only works because Revit's window is set as the owner through the
                // interop helper below.
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ShowInTaskbar = false;
                Background = Ui.Ground;
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                Foreground = Ui.Ink;
                try { Icon = Ui.Icon("dalribex", 32); } catch (Exception) { }
                IntPtr owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;
                }

                var button = new Button { Content = "Cancel", Height = 38, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 0) };
                Ui.StyleSecondary(button);
                // Closing raises Closing, which cancels the work unless Finish came first.
                button.Click += (_, __) => Close();

                var lineBlock = new TextBlock { Text = line, Foreground = Ui.Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) };
                var card = Card(title, lineBlock);
                ((StackPanel)card.Child).Children.Add(button);
                Content = card;

                // done tells a close from Finish apart from the user's own close, so finishing
                // never cancels.
                Closing += (_, e) => { if (!done) cancel.Cancel(); };
            }

            public void Finish()
            {
                done = true;
                // BeginInvoke from the worker can arrive before this window has finished opening,
                // and closing one that never opened is a no-op that leaves it up afterwards with
                // nothing left to close it.
                if (IsLoaded)
                {
                    Close();
                }
                else
                {
                    Loaded += (_, __) => Close();
                }
            }
        }
    }
}
