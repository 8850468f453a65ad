/*
 * A Revit external command checks for a signed-in session, starts the import side and opens one
 * WPF window that searches the model library page by page. Typing restarts a debounce timer, and
 * its tick calls Search. Search cancels the older request, clears both grids and loads page one
 * through Next. Scrolling near the bottom calls Next again for whichever grid is current. An empty
 * free result switches the window into a premium pass that fills a second grid below. Cards share
 * decoded previews through a static LRU cache, and the window's importing field lets only one card
 * download and queue an import at a time, with Done sending the result back to that card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Library
{
    // The window, the shop's own grid: 36 to a page, 6 across. Typing reloads after a pause,
    // which is the shop's 450 ms debounce, so nobody fires a request per keystroke.
    // When no free model matches, the shop's paid ones are listed below instead.
    // Free models are imported here, paid ones open in the shop, which is where they are bought.
    // Only one import runs at a time.
    [Transaction(TransactionMode.Manual)]
    public sealed class LibraryCommand : IExternalCommand
    {
        /// <summary>
        /// When Session.Require says no, nothing is started or shown and the command reports
        /// Cancelled. Otherwise LibraryImport.Start runs before the window opens, so it comes ahead
        /// of any card that could call LibraryImport.Queue.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!Ralmetec.Revit.Account.Session.Require(data.Application)) return Result.Cancelled;
            LibraryImport.Start();
            // Show either creates the window or brings the existing one forward, so running the
            // command again never makes a second window.
            LibraryWindow.Show(data.Application);
            return Result.Succeeded;
        }
    }

    internal sealed class LibraryWindow : Window
    {
        /// <summary>
        /// Passed to LibraryClient.Search as the page size; 36 fills six full rows when the grid
        /// has six columns.
        /// </summary>
        const int PerPage = 36;
        const double CellWidth = 188; // a card plus its margin, to fit the shop's six across
        const double Gap = 6;
        const double Gutter = 14;     // the strip to the grid's left
        /// <summary>
        /// A const may use FromRevit even though it is declared below; the same tag is also
        /// appended to each premium model's page url in ModelCard.Shop.
        /// </summary>
        const string ShopUrl = "https://www.dalribex.com/ThreeDmodels?" + FromRevit;
        const string FromRevit = "utm_source=revit&utm_medium=plugin&utm_campaign=library";

        /// <summary>
        /// The one live window, shared across command runs; the Closed handler in Show clears it,
        /// so the next Show builds a fresh window.
        /// </summary>
        static LibraryWindow open;
        // Previews, held by url so the same pixels are never decoded twice in a session.
        // LRU, a full store cannot grow the plugin's memory for good, and BitmapCacheOption.OnLoad
        // already leaves the decoded pixels here rather than in whatever WPF image loader does.
        const int MaxPreviews = 300;
        /// <summary>
        /// Maps a preview url to its node in recent, so a hit can be moved to the newest end
        /// without a search. Both collections are static, so cached previews outlive a closed
        /// window for the rest of the Revit session.
        /// </summary>
        static readonly Dictionary<string, LinkedListNode<(string, BitmapImage)>> previews
            = new Dictionary<string, LinkedListNode<(string, BitmapImage)>>();
        /// <summary>
        /// Ordered oldest first: First is the next to evict, Last the most recently used.
        /// </summary>
        static readonly LinkedList<(string, BitmapImage)> recent = new LinkedList<(string, BitmapImage)>();

        readonly TextBox search = new TextBox();
        readonly TextBlock hint = new TextBlock();
        readonly StackPanel notice = new StackPanel();
        readonly UniformGrid grid = new UniformGrid { VerticalAlignment = VerticalAlignment.Top };
        readonly StackPanel premiumPart = new StackPanel { Visibility = Visibility.Collapsed };
        readonly UniformGrid premiumGrid = new UniformGrid { VerticalAlignment = VerticalAlignment.Top };
        readonly ScrollViewer scroller = new ScrollViewer();
        /// <summary>
        /// Restarted on every keystroke, so it fires only once typing has paused for the whole
        /// interval.
        /// </summary>
        readonly DispatcherTimer typing = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(450), // the shop waits this long after the last keystroke
        };

        /// <summary>
        /// Number of pages already loaded in the current section; 0 before the first, and Next asks
        /// the server for page + 1.
        /// </summary>
        int page;
        /// <summary>
        /// Copied from the last response's HasMore; while false, scrolling loads nothing further.
        /// </summary>
        bool more;
        /// <summary>
        /// Keeps scroll events from starting a second Next while one is awaiting the server.
        /// </summary>
        bool loading;
        bool premium;    // the current page is the paid section
        /// <summary>
        /// Replaced by every Search; cancelling it makes that search's pending Next drop its
        /// results.
        /// </summary>
        CancellationTokenSource searching;
        /// <summary>
        /// The card whose download or import is in flight, or null; Bring sets it, and only Done
        /// clears it.
        /// </summary>
        ModelCard importing;

        public static void Show(UIApplication app)
        {
            if (open != null)
            {
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            open = new LibraryWindow();
            // Revit's main window handle becomes the owner, so this window stays above Revit and
            // CenterOwner centres it there.
            new WindowInteropHelper(open).Owner = app.MainWindowHandle;
            open.Closed += (s, e) => open = null;
            open.Show();
        }

        LibraryWindow()
        {
            Title = "DalriBex Library";
            Width = 1240;
            Height = 740;
            MinWidth = 560;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = Ui.Ground;
            FontFamily = new FontFamily("Segoe UI");
            Foreground = Ui.Ink;
            // A missing or failing icon is swallowed, and the window simply opens without one.
            try { Icon = Ui.Icon("library", 32); } catch (Exception) { }

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Content = root;

            var top = new Grid { Margin = new Thickness(Gutter + 6, 18, 20, 12) };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var box = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = Ui.Line,
                Background = Ui.Card,
            };
            // The rounded box takes the focus colour whenever the TextBox inside it has keyboard
            // focus.
            box.IsKeyboardFocusWithinChanged += (s, e) => box.BorderBrush = box.IsKeyboardFocusWithin ? Ui.YellowDeep : Ui.Line;

            var frame = new Grid();
            box.Child = frame;

            search.FontSize = 15;
            search.Padding = new Thickness(12, 9, 12, 9);
            search.BorderThickness = new Thickness(0);
            search.Background = Brushes.Transparent;
            search.VerticalContentAlignment = VerticalAlignment.Center;
            search.TextChanged += (s, e) =>
            {
                // The hint shows only while the box is empty.
                hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Stop then Start resets the countdown, so only the last keystroke of a burst
                // leads to a search.
                typing.Stop();
                typing.Start();
            };
            search.KeyDown += (s, e) =>
            {
                // Enter searches at once; stopping the timer first keeps a pending tick from
                // running the same search a second time.
                if (e.Key == Key.Return) { typing.Stop(); _ = Search(); }
            };

            hint.Text = "Search free models: sofa, lounge chair, table";
            hint.Foreground = Ui.Muted;
            hint.FontSize = 15;
            hint.Margin = new Thickness(Gutter, 0, 0, 0);
            hint.VerticalAlignment = VerticalAlignment.Center;
            // The hint lies over the TextBox in the same grid cell; without this, clicks on the
            // hint would not reach the box.
            hint.IsHitTestVisible = false;

            frame.Children.Add(search);
            frame.Children.Add(hint);
            top.Children.Add(box);

            var shop = ShopButton();
            shop.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(shop, 1);
            top.Children.Add(shop);

            // The tick stops its own timer, so one pause gives exactly one search.
            typing.Tick += (s, e) => { typing.Stop(); _ = Search(); };
            Grid.SetRow(top, 0);
            root.Children.Add(top);

            // The shop's own divider, then the paid section, indented to the free grid.
            premiumPart.Children.Add(new Border
            {
                Height = 1,
                Background = Ui.Rule,
                Margin = new Thickness(6, 32, 6, 20),
            });
            premiumPart.Children.Add(new TextBlock
            {
                Text = "Premium models",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            premiumPart.Children.Add(new TextBlock
            {
                Text = "Open one to see it in the DalriBex shop",
                FontSize = 13,
                Foreground = Ui.Muted,
                Margin = new Thickness(0, 4, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            premiumPart.Children.Add(premiumGrid);

            var body = new StackPanel();
            body.Children.Add(notice);
            body.Children.Add(grid);
            body.Children.Add(premiumPart);

            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroller.Padding = new Thickness(Gutter, 4, 0, Gutter);
            scroller.Content = body;
            // A slim continuous scrollbar, the shop's, instead of the Windows one.
            scroller.Resources.Add(typeof(ScrollBar), SlimScrollBar());
            scroller.ScrollChanged += (s, e) =>
            {
                // Columns is the viewport width divided by the 188 cell width, floored and never
                // below 1. A 1150-wide viewport gives 6 columns, a 500-wide one gives 2. Both
                // grids always get the same count, so the paid cards line up under the free ones.
                if (e.ViewportWidthChange != 0)
                    grid.Columns = premiumGrid.Columns = Math.Max(1, (int)(scroller.ViewportWidth / CellWidth));
                // Loads the next page once the bottom of the view is within 400 of the content's
                // end. With an extent of 3000 and a viewport of 700, an offset of 1901 reaches
                // 2601, which is past 2600, so Next runs.
                if (more && !loading && scroller.VerticalOffset + scroller.ViewportHeight > scroller.ExtentHeight - 400)
                    _ = Next();
            };
            Grid.SetRow(scroller, 1);
            root.Children.Add(scroller);

            // The first search runs on load with an empty box, so the window opens with results
            // already loading.
            Loaded += (s, e) => { search.Focus(); _ = Search(); };
        }

        // The shop's "Shop Models" button: the route to every item the free grid is not.
        Button ShopButton()
        {
            var button = new Button
            {
                Content = "Shop Models",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                MinHeight = 40,
                ToolTip = "The full DalriBex 3D model library, in your browser",
            };
            Ui.StylePrimary(button);
            button.Click += (s, e) => Browse(ShopUrl);
            return button;
        }

        static void Browse(string url)
        {
            // Shell execution hands the url to the default browser; a failure is only logged and
            // the window carries on.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log.Error("could not open " + url, e); }
        }

        // An empty result or a failure, shown above the grid rather than as a toast,
        // it would be gone before anyone read it.
        void Notice(string title, string line, bool shop)
        {
            // Clearing first means at most one notice shows; the shop flag adds a Shop Models
            // button under the two lines.
            notice.Children.Clear();
            var box = new StackPanel { Margin = new Thickness(0, 56, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            box.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            box.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 13,
                Foreground = Ui.Muted,
                Margin = new Thickness(0, 6, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            if (shop)
            {
                var button = ShopButton();
                button.HorizontalAlignment = HorizontalAlignment.Center;
                box.Children.Add(button);
            }
            notice.Children.Add(box);
        }

        async Task Search()
        {
            // Cancelling the old token makes a still-pending Next from the previous text return
            // without adding cards.
            searching?.Cancel();
            searching = new CancellationTokenSource();
            var cancel = searching.Token;

            // Both grids, the notice and the premium flag are reset, so a new search always starts
            // again in the free section at page 0.
            grid.Children.Clear();
            notice.Children.Clear();
            premiumGrid.Children.Clear();
            premiumPart.Visibility = Visibility.Collapsed;
            premium = false;
            page = 0;
            more = true;
            scroller.ScrollToTop();
            // log true marks this as the search's first request: it gets past the loading guard in
            // Next and is the only call that reports the search.
            await Next(cancel, true);
        }

        async Task Next()
        {
            // Scroll-triggered loads reuse the current search's token, so a later Search cancels
            // them too.
            await Next(searching?.Token ?? CancellationToken.None, false);
        }

        async Task Next(CancellationToken cancel, bool log)
        {
            // A scroll-driven call returns while another load runs. A call from Search goes ahead
            // anyway, because the load it overlaps was just cancelled.
            if (loading && !log) return;
            loading = true;
            // The target grid is fixed at entry, because premium can flip to true further down in
            // this same call.
            var target = premium ? premiumGrid : grid;
            if (premium && page == 0) premiumPart.Visibility = Visibility.Visible;

            // The first page gets three rows of placeholders and later pages one row, drawn at the
            // end of the target grid.
            var placeholders = Placeholders(target, page == 0 ? 3 : 1);

            try
            {
                var text = search.Text.Trim();
                // !premium asks for free models in the first pass and paid ones in the second.
                var got = await LibraryClient.Search(text, null, !premium, page + 1, PerPage, cancel);

                // Placeholders go before the cancellation check, so a dropped result leaves none
                // behind; finally removes them again, which is harmless once they are gone.
                foreach (var placeholder in placeholders) target.Children.Remove(placeholder);
                // A result for an older search is discarded here, after the await, before it can
                // change page or more.
                if (cancel.IsCancellationRequested) return;

                page++;
                more = got.HasMore;

                if (premium)
                {
                    foreach (var model in got.Models)
                        premiumGrid.Children.Add(new ModelCard(this, model, true).Frame);
                    // The paid section stays hidden when the server returned no paid models.
                    premiumPart.Visibility = premiumGrid.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                    return;
                }

                // A model without a GLB cannot be brought in, so it gets no card.
                foreach (var model in got.Models.Where(m => m.HasGlb))
                    grid.Children.Add(new ModelCard(this, model, false).Frame);

                // Total is reported as the server gave it, before any GLB filtering.
                if (log) LibraryClient.LogSearch(text, null, true, got.Total);

                // page is already incremented, so 1 means the first page of the free pass. Zero
                // matches shows the notice and restarts paging in the premium section under the
                // same token.
                if (page == 1 && got.Total == 0)
                {
                    Notice("No free models match", "Thousands more are in the DalriBex library", true);
                    premium = true;
                    page = 0;
                    more = true;
                    loading = false; // the premium pass below needs to move on
                    // The nested call fills premiumGrid. When it returns, this call's finally
                    // still removes the free-grid placeholders captured above.
                    await Next(cancel, false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Log.Error("library search failed", e);
                // The unreachable notice appears only when nothing has loaded in the free pass
                // yet; a failing later page keeps its cards and just stops paging, because more
                // becomes false.
                if (page == 0 && !premium)
                    Notice("The library could not be reached", "Check the internet connection and search again", false);
                more = false;
            }
            finally
            {
                // Each placeholder's endless pulse is stopped with it, or its clock ticks on.
                foreach (var placeholder in placeholders) { target.Children.Remove(placeholder); ((Border)placeholder).Child.BeginAnimation(OpacityProperty, null); }
                // If the premium pass ended empty or failed, the divider and headings are hidden
                // again.
                if (premium && premiumGrid.Children.Count == 0) premiumPart.Visibility = Visibility.Collapsed;
                // A request cancelled by a newer search leaves the flag to that search, which is
                // still loading.
                if (!cancel.IsCancellationRequested) loading = false;
            }
        }

        // Faint outline cards while a page loads, the shop's: at the grid's own width
        // and proportions, so the eye reads a model is coming and roughly where.
        static List<UIElement> Placeholders(UniformGrid target, int rows)
        {
            // Before the first layout pass Columns is still 0, so six placeholders per row are
            // used.
            var per = target.Columns > 0 ? target.Columns : 6;
            // One animation object drives every placeholder in the batch, pulsing opacity between
            // 1 and 0.45 every 0.85 s.
            var breathing = new DoubleAnimation(1, 0.45, TimeSpan.FromSeconds(0.85))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };

            var cards = new List<UIElement>();
            // The count is columns times rows: six columns on a first page give 18 placeholders.
            for (int i = 0; i < per * rows; i++)
            {
                var stack = new StackPanel();
                stack.Children.Add(new Border
                {
                    Height = 158,
                    CornerRadius = new CornerRadius(6),
                    Background = Ui.Line,
                });
                var lines = new StackPanel { Height = 36, Margin = new Thickness(2, 10, 2, 0) };
                lines.Children.Add(new Border { Height = 11, CornerRadius = new CornerRadius(4), Background = Ui.Line, Margin = new Thickness(0, 0, 24, 0) });
                lines.Children.Add(new Border { Height = 11, CornerRadius = new CornerRadius(4), Background = Ui.Line, Margin = new Thickness(0, 7, 70, 0) });
                stack.Children.Add(lines);

                var card = new Border
                {
                    Margin = new Thickness(Gap),
                    Padding = new Thickness(8),
                    CornerRadius = new CornerRadius(10),
                    Background = Ui.Card,
                    BorderBrush = Ui.Line,
                    BorderThickness = new Thickness(1.5),
                    Child = stack,
                    IsHitTestVisible = false,
                };
                // The animation is on the inner stack, the Border's Child, which is exactly what
                // the finally block in Next clears.
                stack.BeginAnimation(OpacityProperty, breathing);

                target.Children.Add(card);
                cards.Add(card);
            }
            return cards;
        }

        // One live decode per url, LRU first. The free pass and the premium pass share
        // most previews, so they ride one decode instead of two.
        static ImageSource Preview(string url)
        {
            // A model without a preview url gets a null source and an empty well.
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                // On a hit the node moves to the newest end, and the same BitmapImage object is
                // returned to every card that asks for it.
                if (previews.TryGetValue(url, out var hit))
                {
                    recent.Remove(hit); // most recently asked stays
                    recent.AddLast(hit);
                    return hit.Value.Item2;
                }
                var image = new BitmapImage();
                image.BeginInit();
                // A malformed url makes the Uri constructor throw; the catch below turns that into
                // a null source.
                image.UriSource = new Uri(url);
                image.DecodePixelWidth = 320; // a 158-tall cell, no need for more
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                previews[url] = recent.AddLast((url, image));
                // Evicts from the oldest end until 300 remain: adding the 301st url drops the one
                // used longest ago. Cards already showing it keep their image.
                while (recent.Count > MaxPreviews)
                {
                    previews.Remove(recent.First.Value.Item1);
                    recent.RemoveFirst();
                }
                return image;
            }
            catch (Exception) { return null; }
        }

        // Called when an import finishes: the importing card shows the message.
        internal void Done(string message)
        {
            // importing is cleared before the card is told, so the finished card, or any other
            // card, can start a new import at once.
            var card = importing;
            importing = null;
            card?.Finished(message);
        }

        // Thin rounded thumb over a transparent track, so the grid keeps its width.
        static Style SlimScrollBar() => (Style)XamlReader.Parse(@"
<Style TargetType='ScrollBar' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Setter Property='Width' Value='12'/>
  <Setter Property='MinWidth' Value='12'/>
  <Setter Property='Margin' Value='0,4,2,4'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ScrollBar'>
        <Grid Background='Transparent'>
          <Grid.Resources>
            <Style TargetType='RepeatButton'>
              <Setter Property='Focusable' Value='False'/>
              <Setter Property='Template'>
                <Setter.Value>
                  <ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate>
                </Setter.Value>
              </Setter>
            </Style>
          </Grid.Resources>
          <Track x:Name='PART_Track' IsDirectionReversed='True'>
            <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand'/></Track.DecreaseRepeatButton>
            <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand'/></Track.IncreaseRepeatButton>
            <Track.Thumb>
              <Thumb>
                <Thumb.Template>
                  <ControlTemplate TargetType='Thumb'>
                    <Border x:Name='bar' Width='6' CornerRadius='3' Background='#A1A1AA' HorizontalAlignment='Center'/>
                    <ControlTemplate.Triggers>
                      <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='bar' Property='Width' Value='8'/>
                        <Setter TargetName='bar' Property='CornerRadius' Value='4'/>
                        <Setter TargetName='bar' Property='Background' Value='#71717A'/>
                      </Trigger>
                      <Trigger Property='IsDragging' Value='True'>
                        <Setter TargetName='bar' Property='Width' Value='8'/>
                        <Setter TargetName='bar' Property='CornerRadius' Value='4'/>
                        <Setter TargetName='bar' Property='Background' Value='#71717A'/>
                      </Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Track.Thumb>
          </Track>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsEnabled' Value='False'>
            <Setter TargetName='PART_Track' Property='Visibility' Value='Hidden'/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");

        // One model in the grid, the shop's card: preview, title under it, and an action
        // over a veil that shows on hover and reports an import's progress and result.
        sealed class ModelCard
        {
            readonly LibraryWindow window;
            readonly LibraryModel model;
            /// <summary>
            /// True for cards in the paid grid: their button and click open the shop instead of
            /// importing.
            /// </summary>
            readonly bool premium;
            readonly Button import = new Button();
            readonly TextBlock progress = new TextBlock();
            readonly Grid veil;
            /// <summary>
            /// Keeps a finished message on the veil for five seconds before the card returns to its
            /// idle look.
            /// </summary>
            readonly DispatcherTimer settle = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5), // the shop lets the result stand for 5 s
            };

            /// <summary>
            /// The element the window adds to its grid; the rest of the card hangs off it.
            /// </summary>
            public readonly Border Frame;

            public ModelCard(LibraryWindow window, LibraryModel model, bool premium)
            {
                this.window = window;
                this.model = model;
                this.premium = premium;

                Frame = new Border
                {
                    Margin = new Thickness(Gap),
                    Padding = new Thickness(8),
                    CornerRadius = new CornerRadius(10),
                    Background = Ui.Card,
                    BorderBrush = Ui.Line,
                    BorderThickness = new Thickness(1.5), // the grid's own weight
                    ToolTip = model.Title,
                };

                // The card's column: preview at the top, the title under it.
                var stack = new StackPanel();

                var well = new Grid { Height = 158 };
                var preview = new Image { Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.HighQuality);
                // Goes through the shared preview cache, so a url already shown in the free grid
                // is not decoded again for the paid grid.
                preview.Source = Preview(model.Preview);
                well.Children.Add(preview);

                import.Content = premium ? "View in Shop" : "Import";
                import.MinWidth = 104;
                import.Height = 36;
                import.FontSize = 14;
                import.FontWeight = FontWeights.SemiBold;
                Ui.StylePrimary(import);
                import.Click += (s, e) =>
                {
                    if (premium) Shop();
                    else _ = Bring();
                };

                progress.FontSize = 12;
                progress.Foreground = Ui.Purple;
                progress.FontWeight = FontWeights.SemiBold;
                progress.TextWrapping = TextWrapping.Wrap;
                progress.TextAlignment = TextAlignment.Center; // centred under the button
                progress.Margin = new Thickness(8, 8, 8, 0);

                var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                actions.Children.Add(import);
                actions.Children.Add(progress);

                // The veil shares the well's cell, so it lies over the preview rather than beside
                // it.
                veil = new Grid { Background = Ui.Veil, Visibility = Visibility.Collapsed };
                veil.Children.Add(actions);
                well.Children.Add(veil);
                stack.Children.Add(well);

                // A fixed height, so a short title sits where a long one does.
                stack.Children.Add(new TextBlock
                {
                    Text = model.Title,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Height = 36,
                    Margin = new Thickness(2, 8, 2, 0),
                });

                Frame.Child = stack;

                Frame.MouseEnter += (s, e) =>
                {
                    // On hover, a free card's button is disabled while any import runs. On the
                    // importing card itself the button is hidden, so only the progress line shows.
                    Frame.BorderBrush = Ui.YellowDeep;
                    import.IsEnabled = premium || window.importing == null;
                    import.Visibility = ReferenceEquals(window.importing, this) ? Visibility.Collapsed : Visibility.Visible;
                    veil.Visibility = Visibility.Visible;
                };
                Frame.MouseLeave += (s, e) =>
                {
                    Frame.BorderBrush = Ui.Line;
                    // The veil stays up while this card is importing or its result is still on
                    // show, even after the mouse leaves.
                    if (!ReferenceEquals(window.importing, this) && !settle.IsEnabled)
                        veil.Visibility = Visibility.Collapsed;
                };

                // A premium card opens in the shop, which is where it is bought.
                if (premium)
                {
                    Frame.Cursor = Cursors.Hand;
                    // A premium card opens the shop when released anywhere on it, not only on its
                    // button.
                    Frame.MouseLeftButtonUp += (s, e) => Shop();
                }
                else Frame.MouseLeftButtonDown += (s, e) =>
                {
                    // A double-click imports a free model, unless another import already holds the
                    // slot.
                    if (e.ClickCount == 2 && window.importing == null) _ = Bring();
                };

                // After five seconds the message clears. A card still under the mouse shows its
                // button again; otherwise the veil goes.
                settle.Tick += (s, e) =>
                {
                    settle.Stop();
                    progress.Text = "";
                    if (Frame.IsMouseOver) import.Visibility = Visibility.Visible;
                    else veil.Visibility = Visibility.Collapsed;
                };
            }

            void Shop()
            {
                // The plugin tag is appended after an ampersand, as one more query parameter on
                // the model's page url.
                LibraryWindow.Browse(model.PageUrl + "&" + FromRevit);
            }

            async Task Bring()
            {
                // Only one import runs at a time: a second card's request is dropped. The slot is
                // claimed before the first await.
                if (window.importing != null) return;
                window.importing = this;
                // Stopping a leftover settle timer keeps an earlier result's tick from blanking
                // this import's progress text.
                settle.Stop();
                import.Visibility = Visibility.Collapsed;
                veil.Visibility = Visibility.Visible;

                try
                {
                    progress.Text = "Downloading";
                    // The Progress object is created on the UI thread, so its updates come back
                    // there; a fraction of 0.42 is shown with P0 as about 42 percent.
                    var part = new Progress<double>(p => progress.Text = $"Downloading {p:P0}");
                    // The download cannot be cancelled; closing the window does not stop it.
                    var path = await LibraryClient.Download(model, part, CancellationToken.None);

                    progress.Text = Settings.CleanDrawings ? "Bringing it in with clean drawings" : "Bringing it in";
                    // After queueing, importing stays set to this card until Done is called with
                    // the import's message.
                    LibraryImport.Queue(model, path, window);
                }
                catch (Exception e)
                {
                    Log.Error("library download failed: " + model.Id, e);
                    // A failed download goes through Done as well, so the import slot is freed and
                    // the error shows on this card.
                    window.Done("Could not be downloaded. Try again.");
                }
            }

            public void Finished(string message)
            {
                progress.Text = message;
                import.Visibility = Visibility.Collapsed; // the shop drops the action for its 5 s result line
                veil.Visibility = Visibility.Visible;
                settle.Stop();
                // Restarting the timer means the five seconds count from the latest message.
                settle.Start();
            }
        }
    }
}
