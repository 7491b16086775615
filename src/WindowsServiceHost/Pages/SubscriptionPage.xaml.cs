/*
 * Shows a subscription chooser window. It loads the user's subscription status and the active
 * plans from the proxy client, builds the plan cards in code, and handles the purchase and
 * free-demo flows. Startup loads the status first and the plans second, because the status decides
 * whether a demo card appears, how wide the window is, and which plan shows as subscribed. Buying
 * opens a checkout page in the browser and polls the status until it is active. The demo path
 * checks for a verified card, or else opens a card-setup page and polls that session. Finished
 * flows either close the window or swap it for another page.
 */
using BraroRix.Base;
using BraroRix.Models;
using BraroRix.Services;
using BraroRix.Utils;
using System;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using BraroRix.CustomControls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BraroRix
{
    public partial class SubscriptionPage : BaseWindow
    {
        /// <summary>
        /// Shared client taken from ProxyClient.Instance. Every status, plan, card and demo-mode
        /// call goes through it, so cache clearing and demo mode set here are seen by the rest of
        /// the program.
        /// </summary>
        private readonly ProxyClient _proxyClient;
        private readonly StripeService _stripeService;
        /// <summary>
        /// Plan id most recently sent to checkout. It is written before the checkout session is
        /// requested and is not read again in this class.
        /// </summary>
        private string _currentPlan;
        /// <summary>
        /// Guards the subscription-status poll against running twice and acts as its stop signal.
        /// The close and back handlers clear it, and the poll loop checks it before each attempt.
        /// </summary>
        private bool _isPolling = false;
        /// <summary>
        /// Active plans from the last successful plans request. It stays null if that request
        /// failed, and every lookup here tolerates that.
        /// </summary>
        private SubscriptionPlan[] _availablePlans;
        /// <summary>
        /// When true, the back button is collapsed and each finished flow simply closes this window
        /// instead of opening WelcomePage or DisplaySelectionPage.
        /// </summary>
        private readonly bool _hideBackButton;
        /// <summary>
        /// Last status fetched at startup, or null if the fetch failed or was rate limited. Null is
        /// treated as "no known subscription", so the demo card is offered and no plan is marked
        /// subscribed.
        /// </summary>
        private SubscriptionStatusResponse _currentSubscriptionStatus;
        /// <summary>
        /// Session id returned by the card-setup request. The verification poll passes it to
        /// CheckCardSetupStatusAsync and will not start while it is empty.
        /// </summary>
        private string _setupIntentId;
        /// <summary>
        /// Same role as _isPolling, but for the card-verification poll started by the demo flow.
        /// </summary>
        private bool _isVerificationPolling = false;

        /// <summary>
        /// The window starts fully transparent. It only becomes visible once a load path has set
        /// its final width and recentred it, so the user never sees it resize or jump.
        /// </summary>
        public SubscriptionPage(bool hideBackButton = false)
        {
            InitializeComponent();
            _proxyClient = ProxyClient.Instance;
            _stripeService = new StripeService();
            _hideBackButton = hideBackButton;
            Opacity = 0;
            WindowCaptureProtection.InitializeWindowProtection(this);
            // Async void and not awaited. The constructor returns at the first await inside it,
            // and the status and plan loading then finish later on the UI thread.
            LoadCurrentSubscriptionStatus();
            if (_hideBackButton)
            {
                BackButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fetches the status with forceRefresh so a cached value is not used. Whatever the
        /// outcome, the finally block decides the next step. Plans are loaded unless the server
        /// answered 429, in which case the window is shown at the narrow width with no generated
        /// cards.
        /// </summary>
        private async void LoadCurrentSubscriptionStatus()
        {
            bool isRateLimited = false;
            try
            {
                var statusResponse = await _proxyClient.GetSubscriptionStatusAsync(forceRefresh: true);
                if (statusResponse.Success && statusResponse.Data != null)
                {
                    _currentSubscriptionStatus = statusResponse.Data;
                }
                else
                {
                    // A 429 response is the only failure that stops the plan request too. Any
                    // other failure just leaves the status null and carries on.
                    if (statusResponse.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        NotificationService.ShowWarning("You're making requests too quickly.\n\nPlease wait a moment and try again.", "Too Many Requests");
                        _currentSubscriptionStatus = null;
                        isRateLimited = true;
                    }
                    else
                    {
                        _currentSubscriptionStatus = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here, and the status is treated as unknown exactly like
                // a failed response.
                _currentSubscriptionStatus = null;
            }
            finally
            {
                // Runs after both success and failure. This way the window always ends up visible,
                // either through LoadSubscriptionPlans or through the rate-limited branch below.
                if (!isRateLimited)
                {
                    LoadSubscriptionPlans();
                }
                else
                {
                     this.Width = 950;
                     RecenterWindow();
                     this.Opacity = 1;
                }
            }
        }

        /// <summary>
        /// Second startup step, which always runs after the status is known. On success it keeps
        /// only active plans, picks the width (1100 with a demo column, 950 without), recentres,
        /// shows the window and builds the cards. Every failure path shows the window at 950 with a
        /// warning and does not call PopulateSubscriptionCards, so the cards grid keeps whatever
        /// the XAML gave it.
        /// </summary>
        private async void LoadSubscriptionPlans()
        {
            try
            {
                var plansResponse = await _proxyClient.GetSubscriptionPlansAsync();
                if (plansResponse.Success && plansResponse.Data != null)
                {
                    _availablePlans = plansResponse.Data.Where(p => p.IsActive).ToArray();
                    // The width has to be set before RecenterWindow, which centres using the
                    // measured size. ShouldShowDemoCard is read again inside
                    // PopulateSubscriptionCards, and both reads agree because the status does not
                    // change in between.
                    this.Width = ShouldShowDemoCard() ? 1100 : 950;
                    RecenterWindow();
                    this.Opacity = 1;
                    PopulateSubscriptionCards();
                    return;
                }
                else
                {
                    if (plansResponse.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        this.Width = 950;
                        RecenterWindow();
                        this.Opacity = 1;
                        NotificationService.ShowWarning("You're making requests too quickly.\n\nPlease wait a moment and try again.", "Too Many Requests");
                    }
                    else
                    {
                        this.Width = 950;
                        RecenterWindow();
                        this.Opacity = 1;
                        NotificationService.ShowWarning("Using default plans. Some pricing may be outdated.", "Plans Loading Warning");
                    }
                }
            }
            catch (Exception ex)
            {
                this.Width = 950;
                RecenterWindow();
                this.Opacity = 1;
                NotificationService.ShowWarning("Using default plans. Some pricing may be outdated.", "Plans Loading Error");
            }
        }

        /// <summary>
        /// UpdateLayout runs first so ActualWidth and ActualHeight reflect the new Width. The
        /// monitor is chosen from the window's current centre point, and WorkingArea leaves out the
        /// taskbar. Example: a working area at Left 0 and Width 1920 with ActualWidth 1100 gives
        /// Left = 0 + (1920 - 1100) / 2 = 410.
        /// </summary>
        private void RecenterWindow()
        {
            this.UpdateLayout();
            var screenBounds = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)(this.Left + this.ActualWidth / 2), (int)(this.Top + this.ActualHeight / 2))).WorkingArea;
            this.Left = screenBounds.Left + (screenBounds.Width - this.ActualWidth) / 2;
            this.Top = screenBounds.Top + (screenBounds.Height - this.ActualHeight) / 2;
        }

        /// <summary>
        /// Decides whether the free demo card is offered. The checks run in order and the first
        /// match wins. An unknown status offers the demo. A disabled demo, a demo already used, or
        /// any current plan id hides it. A device eligibility flag that is null counts as eligible,
        /// and only an explicit false hides the card.
        /// </summary>
        private bool ShouldShowDemoCard()
        {
            if (_currentSubscriptionStatus == null)
            {
                return true;
            }
            
            if (!_currentSubscriptionStatus.DemoEnabled)
            {
                return false;
            }
            
            if (_currentSubscriptionStatus.HasUsedDemoSession)
            {
                return false;
            }
            
            if (!string.IsNullOrEmpty(_currentSubscriptionStatus.PlanId))
            {
                return false;
            }
            
            if (_currentSubscriptionStatus.IsDeviceEligibleForDemo.HasValue)
            {
                if (!_currentSubscriptionStatus.IsDeviceEligibleForDemo.Value)
                {
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Rebuilds the cards grid from _availablePlans and returns early when there are none. It
        /// always makes 4 equal star columns with a demo card or 3 without, even if fewer plans
        /// exist. Demo is column 0 and the paid plans fill the next columns. Only the first three
        /// paid plans after ordering are shown.
        /// </summary>
        private void PopulateSubscriptionCards()
        {
            if (_availablePlans == null || _availablePlans.Length == 0)
            {
                return;
            }

            // Plans named Demo are dropped, since the demo card is built separately, and the rest
            // are ordered by ascending price.
            var sortedPlans = _availablePlans
                .Where(p => !p.Name.Equals("Demo", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Price)
                .ToArray();

            // The grid is found by its XAML name first. If that fails, the visual tree is searched
            // for a 3-column grid.
            var grid = this.FindName("SubscriptionCardsGrid") as Grid;
            if (grid == null)
            {
                grid = FindSubscriptionCardsGrid(this);
            }

            if (grid != null)
            {
                // Both children and columns are cleared, so calling this again replaces the cards
                // instead of adding to them.
                grid.Children.Clear();
                grid.ColumnDefinitions.Clear();

                bool showDemoCard = ShouldShowDemoCard();
                int totalPlans = showDemoCard ? 4 : 3;
                int demoOffset = showDemoCard ? 1 : 0;

                for (int i = 0; i < totalPlans; i++)
                {
                    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                if (showDemoCard)
                {
                    // Demo is always passed as the first card and never as the last, so it gets
                    // the narrow 2-unit left margin and an 8-unit right margin.
                    var demoCard = CreateDemoCard(true, false);
                    System.Windows.Controls.Grid.SetColumn(demoCard, 0);
                    grid.Children.Add(demoCard);
                }

                var allPaidPlans = sortedPlans
                    .Where(p => !p.Name.Equals("Demo", StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                // OrderBy is a stable sort, so ranking by category keeps the earlier price order
                // among plans with the same rank. Example: Elite 30, Starter 5, Pro 15, Team 20 is
                // first ordered by price as Starter, Pro, Team, Elite. Ranking then gives
                // Starter(0), Pro(1), Elite(2), Team(3), and Take(3) shows Starter, Pro and Elite.
                var sortedByCategory = allPaidPlans
                    .OrderBy(p => 
                    {
                        if (p.Name.Equals("Starter", StringComparison.OrdinalIgnoreCase)) return 0;
                        if (p.Name.Equals("Pro", StringComparison.OrdinalIgnoreCase)) return 1;
                        if (p.Name.Equals("Elite", StringComparison.OrdinalIgnoreCase)) return 2;
                        return 3;
                    })
                    .ToArray();

                var displayedPlans = sortedByCategory.Take(3).ToArray();

                for (int i = 0; i < displayedPlans.Length; i++)
                {
                    var plan = displayedPlans[i];
                    // Paid plans shift one column right when the demo card holds column 0. With a
                    // demo card, plans go to columns 1, 2 and 3.
                    int columnIndex = i + demoOffset;
                    
                    // The outer-edge margin of 2 goes on the leftmost and rightmost cards only. A
                    // paid plan is leftmost only when there is no demo card.
                    bool isFirstCard = (i == 0 && !showDemoCard);
                    bool isLastCard = (i == displayedPlans.Length - 1);

                    var card = CreatePlanCard(plan, columnIndex, isFirstCard, isLastCard);
                    System.Windows.Controls.Grid.SetColumn(card, columnIndex);
                    grid.Children.Add(card);
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk of the visual tree that returns the first Grid with exactly
        /// three column definitions, or null. A matching grid is returned before its own children
        /// are searched.
        /// </summary>
        private Grid FindSubscriptionCardsGrid(DependencyObject parent)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is Grid grid && grid.ColumnDefinitions.Count == 3)
                {
                    return grid;
                }

                var result = FindSubscriptionCardsGrid(child);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the green demo card. The outer Border is tagged "Demo" so the hover handler picks
        /// green. Inside is a two-row grid with text in the star row and the button in the auto
        /// row. The ribbon is placed in the same container cell so it overlays the card's top-right
        /// corner. Both a click on the card and the button start the demo session.
        /// </summary>
        private Border CreateDemoCard(bool isFirstCard, bool isLastCard)
        {
            double leftMargin = isFirstCard ? 2 : 8;
            double rightMargin = isLastCard ? 2 : 8;
            var cardMargin = new Thickness(leftMargin, 15, rightMargin, 15);

            var cardHeight = 500;
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Margin = cardMargin,
                Height = cardHeight,
                BorderThickness = new Thickness(2),
                Tag = "Demo",
                Background = System.Windows.Media.Brushes.Transparent
            };
            // A resource reference, not a fixed brush, so the border follows the BorderColor
            // resource and MouseLeave can restore the same binding.
            card.SetResourceReference(Border.BorderBrushProperty, "BorderColor");

            card.MouseEnter += SubscriptionCard_MouseEnter;
            card.MouseLeave += SubscriptionCard_MouseLeave;
            // Async lambda on an event. StartDemoSession catches its own exceptions, so awaiting
            // inside the handler does not surface errors to WPF.
            card.MouseLeftButtonDown += async (sender, e) => await StartDemoSession();

            var mainGrid = new Grid();
            mainGrid.SetResourceReference(Panel.BackgroundProperty, "CardBackgroundBrush");

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var contentStack = new StackPanel { Margin = new Thickness(25) };

            var titleText = new TextBlock
            {
                Text = "Demo",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "DefaultTextColor");
            contentStack.Children.Add(titleText);

            var priceText = new TextBlock
            {
                Text = "FREE",
                FontSize = 32,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5),
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94))
            };
            contentStack.Children.Add(priceText);

            var intervalText = new TextBlock
            {
                Text = "10-Minute Trial",
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            };
            intervalText.SetResourceReference(TextBlock.ForegroundProperty, "SubtleTextColor");
            contentStack.Children.Add(intervalText);

            string[] signupBonuses = new[]
            {
                "Try before you buy",
                "No payment now"
            };

            foreach (var bonus in signupBonuses)
            {
                var bonusText = new TextBlock
                {
                    Text = "• " + bonus,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                bonusText.SetResourceReference(TextBlock.ForegroundProperty, "DefaultTextColor");
                contentStack.Children.Add(bonusText);
            }

            var spacer = new TextBlock { Height = 10 };
            contentStack.Children.Add(spacer);

            var demoFeatures = new[]
            {
                "Limited to inferior AI models",
                "Responses may be limited",
                "All core features available",
                "One demo per device",
                "Card needed for verification"
            };

            foreach (var feature in demoFeatures)
            {
                var featureText = new TextBlock
                {
                    Text = "• " + feature,
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 0, 6),
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                featureText.SetResourceReference(TextBlock.ForegroundProperty, "DefaultTextColor");
                contentStack.Children.Add(featureText);
            }

            Grid.SetRow(contentStack, 0);
            mainGrid.Children.Add(contentStack);

            var tryButton = new Button
            {
                Content = "Try Demo",
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94)),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(20, 10, 20, 10),
                Margin = new Thickness(25, 0, 25, 25),
                BorderThickness = new Thickness(0)
            };

            // The button gets a replacement template: a rounded Border with its own green fill
            // holding a centred ContentPresenter. The fill comes from the factory's brush, because
            // the template has no binding to the button's Background.
            var tryButtonStyle = new Style(typeof(Button));
            var tryButtonTemplate = new ControlTemplate(typeof(Button));

            var tryBorderFactory = new FrameworkElementFactory(typeof(Border));
            tryBorderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94)));
            tryBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            tryBorderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            tryBorderFactory.SetValue(Border.PaddingProperty, new Thickness(20, 10, 20, 10));

            var tryPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            tryPresenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            tryPresenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);

            tryBorderFactory.AppendChild(tryPresenterFactory);
            tryButtonTemplate.VisualTree = tryBorderFactory;
            tryButtonStyle.Setters.Add(new Setter(Button.TemplateProperty, tryButtonTemplate));
            tryButton.Style = tryButtonStyle;

            // Mirrors the card's click handler so that the button starts the same demo flow.
            tryButton.Click += async (sender, e) => await StartDemoSession();

            Grid.SetRow(tryButton, 1);
            mainGrid.Children.Add(tryButton);

            // One-cell grid used to stack layers. The card body goes first and the ribbon after
            // it, so the ribbon is drawn on top.
            var container = new Grid();
            container.Children.Add(mainGrid);

            var firstRibbon = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94)),
                CornerRadius = new CornerRadius(0, 0, 0, 12),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 0, 0)
            };
            
            var firstRibbonText = new TextBlock
            {
                Text = "TRY FIRST",
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            firstRibbon.Child = firstRibbonText;
            container.Children.Add(firstRibbon);

            card.Child = container;
            return card;
        }

        /// <summary>
        /// Builds one paid-plan card. The plan named Pro is made 540 tall with no vertical margin,
        /// while other cards are 500 tall with 15 above and below. Pro therefore takes 540 units of
        /// height against 530 for the others and stands out. The card text comes from the plan's
        /// name, price, interval, comma-separated description and feature list. The plan the user
        /// holds gets a disabled "Subscribed" button and no click handlers.
        /// </summary>
        private Border CreatePlanCard(SubscriptionPlan plan, int columnIndex, bool isFirstCard, bool isLastCard)
        {
            bool isPopular = plan.Name.Equals("Pro", StringComparison.OrdinalIgnoreCase);
            double leftMargin = isFirstCard ? 2 : 8;
            double rightMargin = isLastCard ? 2 : 8;
            var cardMargin = isPopular
                ? new Thickness(leftMargin, 0, rightMargin, 0)
                : new Thickness(leftMargin, 15, rightMargin, 15);

            var cardHeight = isPopular ? 540 : 500;
            // Counts as subscribed only when the status is active, its plan id equals this plan's
            // name (ignoring case), and it has no expiry or expires after local DateTime.Now. Any
            // missing piece means the plan stays purchasable.
            bool isSubscribed = _currentSubscriptionStatus != null 
                && _currentSubscriptionStatus.IsActive 
                && !string.IsNullOrEmpty(_currentSubscriptionStatus.PlanId)
                && _currentSubscriptionStatus.PlanId.Equals(plan.Name, StringComparison.OrdinalIgnoreCase)
                && (_currentSubscriptionStatus.ExpiresAt == null || _currentSubscriptionStatus.ExpiresAt > DateTime.Now);
            
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Margin = cardMargin,
                Height = cardHeight,
                BorderThickness = new Thickness(2),
                Tag = plan.Name,
                Background = System.Windows.Media.Brushes.Transparent
            };
            card.SetResourceReference(Border.BorderBrushProperty, "BorderColor");

            card.MouseEnter += SubscriptionCard_MouseEnter;
            card.MouseLeave += SubscriptionCard_MouseLeave;

            // Subscribed cards get no click handler, so clicking them does nothing.
            if (!isSubscribed)
            {
                card.MouseLeftButtonDown += async (sender, e) => await ShowStripeCheckoutForPlan(plan.Name);
            }

            var mainGrid = new Grid();
            mainGrid.SetResourceReference(Panel.BackgroundProperty, "CardBackgroundBrush");

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var contentStack = new StackPanel { Margin = new Thickness(25) };

            var titleText = new TextBlock
            {
                Text = plan.Name,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "DefaultTextColor");
            contentStack.Children.Add(titleText);

            var priceText = new TextBlock
            {
                Text = $"${plan.Price:F2}",
                FontSize = 32,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            };
            priceText.SetResourceReference(TextBlock.ForegroundProperty, "AccentColor");
            contentStack.Children.Add(priceText);

            // An empty interval string means no interval line is added. GetPlanIntervalDisplay
            // always returns text, though, so in practice the line is always shown.
            var intervalText = GetPlanIntervalDisplay(plan);
            if (!string.IsNullOrEmpty(intervalText))
            {
                var intervalTextBlock = new TextBlock
                {
                    Text = intervalText,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 20)
                };
                intervalTextBlock.SetResourceReference(TextBlock.ForegroundProperty, "SubtleTextColor");
                contentStack.Children.Add(intervalTextBlock);
            }

            if (!string.IsNullOrEmpty(plan.Description))
            {
                // The description is turned into bullets by splitting on commas, trimming, and
                // dropping empty pieces. For example, "Fast, 24/7 support, " gives "Fast" and
                // "24/7 support". The spacer after them is only added when a description exists.
                var descriptionItems = plan.Description
                    .Split(',')
                    .Select(item => item.Trim())
                    .Where(item => !string.IsNullOrEmpty(item))
                    .ToArray();

                foreach (var item in descriptionItems)
                {
                    var bonusText = new TextBlock
                    {
                        Text = "• " + item,
                        FontSize = 14,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    bonusText.SetResourceReference(TextBlock.ForegroundProperty, "DefaultTextColor");
                    contentStack.Children.Add(bonusText);
                }

                var spacer = new TextBlock { Height = 10 };
                contentStack.Children.Add(spacer);
            }

            // Features are shown one bullet each and unchanged. They are not split or trimmed the
            // way description items are.
            if (plan.Features != null && plan.Features.Length > 0)
            {
                foreach (var feature in plan.Features)
                {
                    var featureText = new TextBlock
                    {
                        Text = "• " + feature,
                        FontSize = 13,
                        Margin = new Thickness(0, 0, 0, 6),
                        TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    featureText.SetResourceReference(TextBlock.ForegroundProperty, "DefaultTextColor");
                    contentStack.Children.Add(featureText);
                }
            }

            Grid.SetRow(contentStack, 0);
            mainGrid.Children.Add(contentStack);

            var buttonText = isSubscribed ? "Subscribed" : $"Subscribe {plan.Name}";
            // Orange marks the subscribed plan and blue marks a purchasable one. The same brush
            // goes both to the button and to the template border below, and it is the border that
            // actually paints it.
            var buttonBackground = isSubscribed ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 140, 50)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 150, 255));
            
            var button = new Button
            {
                Content = buttonText,
                Background = buttonBackground,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(20, 10, 20, 10),
                Margin = new Thickness(25, 0, 25, 25),
                BorderThickness = new Thickness(0),
                Tag = plan.Name.ToLower(),
                IsEnabled = !isSubscribed
            };

            // Same template technique as the demo button. The border is named ButtonBorder, and
            // the presenter forces white bold text whatever the button's own settings are.
            var buttonStyle = new Style(typeof(Button));
            var buttonTemplate = new ControlTemplate(typeof(Button));
            
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "ButtonBorder";
            borderFactory.SetValue(Border.BackgroundProperty, buttonBackground);
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(20, 10, 20, 10));
            
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            presenterFactory.SetValue(TextElement.ForegroundProperty, Brushes.White);
            presenterFactory.SetValue(TextElement.FontWeightProperty, FontWeights.Bold);
            
            borderFactory.AppendChild(presenterFactory);
            buttonTemplate.VisualTree = borderFactory;
            buttonStyle.Setters.Add(new Setter(Button.TemplateProperty, buttonTemplate));
            button.Style = buttonStyle;

            if (!isSubscribed)
            {
                button.Click += async (sender, e) => await ShowStripeCheckoutForPlan(plan.Name);
            }

            Grid.SetRow(button, 1);
            mainGrid.Children.Add(button);

            var container = new Grid();
            container.Children.Add(mainGrid);
            
            // Only Elite and Pro get a corner ribbon, gold "BEST VALUE" and light-blue "MOST
            // POPULAR" respectively. Every other plan gets none.
            if (plan.Name.Equals("Elite", StringComparison.OrdinalIgnoreCase))
            {
                var bestValueRibbon = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 215, 0)),
                    CornerRadius = new CornerRadius(0, 0, 0, 12),
                    Padding = new Thickness(8, 4, 8, 4),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                
                var bestValueText = new TextBlock
                {
                    Text = "BEST VALUE",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                bestValueRibbon.Child = bestValueText;
                container.Children.Add(bestValueRibbon);
            }
            else if (plan.Name.Equals("Pro", StringComparison.OrdinalIgnoreCase))
            {
                var popularRibbon = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 191, 255)),
                    CornerRadius = new CornerRadius(0, 0, 0, 12),
                    Padding = new Thickness(8, 4, 8, 4),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                
                var popularText = new TextBlock
                {
                    Text = "MOST POPULAR",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                popularRibbon.Child = popularText;
                container.Children.Add(popularRibbon);
            }

            card.Child = container;
            return card;
        }

        /// <summary>
        /// Produces the interval line by trying sources in a fixed order, and the first one that
        /// applies wins. The order is: a starter-type plan, BillingFrequency, IntervalDisplay,
        /// Interval with IntervalCount, then the same fields on the highest-numbered version.
        /// Anything else gets "per month". One-time wording anywhere becomes "One-time payment".
        /// </summary>
        private string GetPlanIntervalDisplay(SubscriptionPlan plan)
        {
            // Starter-type plans always show "Per Day", even if they carry their own billing
            // fields.
            if (IsStarterPackage(plan))
            {
                return "Per Day";
            }

            if (!string.IsNullOrEmpty(plan.BillingFrequency))
            {
                if (IsOneTimePayment(plan.BillingFrequency))
                {
                    return "One-time payment";
                }

                var billingText = plan.BillingFrequency;
                // Substring(6) removes the six characters of "Every ". Example: "Every 3 months"
                // becomes "Per 3 months". Text without that prefix is returned unchanged.
                if (billingText.StartsWith("Every ", StringComparison.OrdinalIgnoreCase))
                {
                    billingText = "Per " + billingText.Substring(6);
                }
                return billingText;
            }

            if (!string.IsNullOrEmpty(plan.IntervalDisplay))
            {
                if (IsOneTimePayment(plan.IntervalDisplay))
                {
                    return "One-time payment";
                }

                var intervalDisplay = plan.IntervalDisplay;
                if (intervalDisplay.StartsWith("Every ", StringComparison.OrdinalIgnoreCase))
                {
                    intervalDisplay = "Per " + intervalDisplay.Substring(6);
                    return intervalDisplay;
                }
                // IntervalDisplay without "Every " gets a lower-case "per " prefix. For example,
                // "month" becomes "per month", while "Every week" becomes "Per week".
                return "per " + intervalDisplay;
            }

            // Uses Interval only with a positive count. A count of 1 gives "per month". Otherwise
            // an "s" is added unless already present, so Interval "month" with count 3 gives "per
            // 3 months", and "days" with 2 gives "per 2 days".
            if (!string.IsNullOrEmpty(plan.Interval) && plan.IntervalCount > 0)
            {
                if (plan.IntervalCount == 1)
                {
                    return $"per {plan.Interval}";
                }
                else
                {
                    string pluralInterval = plan.Interval.EndsWith("s") ? plan.Interval : plan.Interval + "s";
                    return $"per {plan.IntervalCount} {pluralInterval}";
                }
            }

            if (plan.Versions != null && plan.Versions.Length > 0)
            {
                // The latest version is the one with the highest VersionNumber. Its fields are
                // tried in the same order as the plan's own fields.
                var latestVersion = plan.Versions.OrderByDescending(v => v.VersionNumber).FirstOrDefault();
                if (latestVersion != null)
                {
                    if (!string.IsNullOrEmpty(latestVersion.BillingFrequency))
                    {
                        if (IsOneTimePayment(latestVersion.BillingFrequency))
                        {
                            return "One-time payment";
                        }

                        var billingText = latestVersion.BillingFrequency;
                        if (billingText.StartsWith("Every ", StringComparison.OrdinalIgnoreCase))
                        {
                            billingText = "Per " + billingText.Substring(6);
                        }
                        return billingText;
                    }

                    if (!string.IsNullOrEmpty(latestVersion.IntervalDisplay))
                    {
                        if (IsOneTimePayment(latestVersion.IntervalDisplay))
                        {
                            return "One-time payment";
                        }

                        var intervalDisplay = latestVersion.IntervalDisplay;
                        if (intervalDisplay.StartsWith("Every ", StringComparison.OrdinalIgnoreCase))
                        {
                            intervalDisplay = "Per " + intervalDisplay.Substring(6);
                            return intervalDisplay;
                        }
                        return "per " + intervalDisplay;
                    }

                    // For versions, any count other than above 1, including 0, gives the singular
                    // form, such as "per week".
                    if (!string.IsNullOrEmpty(latestVersion.Interval))
                    {
                        if (latestVersion.IntervalCount > 1)
                        {
                            string pluralInterval = latestVersion.Interval.EndsWith("s") ? latestVersion.Interval : latestVersion.Interval + "s";
                            return $"per {latestVersion.IntervalCount} {pluralInterval}";
                        }
                        return $"per {latestVersion.Interval}";
                    }
                }
            }

            return "per month";
        }

        /// <summary>
        /// A double-click on the title bar toggles between maximized and normal. A single press
        /// starts a window drag, and DragMove needs the left button to be down, which this handler
        /// guarantees.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                if (WindowState == WindowState.Maximized)
                    WindowState = WindowState.Normal;
                else
                    WindowState = WindowState.Maximized;
            }
            else
            {
                DragMove();
            }
        }

        /// <summary>
        /// Handlers for the card click events declared in XAML. Each passes a fixed lowercase name
        /// to ShowStripeCheckoutForPlan, which matches it against the loaded plans ignoring case.
        /// </summary>
        private async void BasicCard_Click(object sender, RoutedEventArgs e)
        {
            await ShowStripeCheckoutForPlan("basic");
        }

        private async void ProCard_Click(object sender, RoutedEventArgs e)
        {
            await ShowStripeCheckoutForPlan("pro");
        }

        private async void EliteCard_Click(object sender, RoutedEventArgs e)
        {
            await ShowStripeCheckoutForPlan("elite");
        }

        private async void EnterpriseCard_Click(object sender, RoutedEventArgs e)
        {
            await ShowStripeCheckoutForPlan("elite");
        }

        /// <summary>
        /// Finds a loaded plan whose name matches ignoring case and passes on its exact name and
        /// price id. If plans never loaded or nothing matches, the lowercased requested name is
        /// sent as the plan id.
        /// </summary>
        private async Task ShowStripeCheckoutForPlan(string planName)
        {
            var plan = _availablePlans?.FirstOrDefault(p => p.Name.Equals(planName, StringComparison.OrdinalIgnoreCase));
            if (plan != null)
            {
                await ShowStripeCheckout(plan.Name, plan.StripePriceId);
            }
            else
            {
                await ShowStripeCheckout(planName.ToLower());
            }
        }

        /// <summary>
        /// Starts a purchase. It needs a logged-in client, asks the Stripe service for a checkout
        /// session, opens the returned URL in the default browser, and starts polling for
        /// activation. A failed session goes to HandlePaymentError with the service's error text.
        /// Exceptions from the request go there as well.
        /// </summary>
        private async Task ShowStripeCheckout(string planId, string stripePriceId = null)
        {
            try
            {
                if (!_proxyClient.IsAuthenticated)
                {
                    NotificationService.ShowWarning("Please log in to subscribe to a plan.", "Authentication Required");
                    return;
                }

                _currentPlan = planId;

                var paymentResult = await _stripeService.CreateCheckoutSessionAsync(planId);

                if (paymentResult.Success && !string.IsNullOrEmpty(paymentResult.CheckoutUrl))
                {
                    try
                    {
                        // With UseShellExecute set to true, the URL is handed to the shell, which
                        // opens it in the default browser. If it cannot open, the URL is shown in
                        // the error so the user can copy it.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = paymentResult.CheckoutUrl,
                            UseShellExecute = true
                        });
                        
                        NotificationService.ShowInfoNonBlocking("Complete your purchase in the browser.\n\nYour subscription will be activated automatically after payment.", "Checkout Opened");
                        
                        // Polling only starts after the browser launch succeeded. If the launch
                        // throws, no poll runs.
                        StartSubscriptionStatusPolling();
                    }
                    catch (Exception)
                    {
                        NotificationService.ShowError("Could not open checkout in browser.\n\nPlease visit this URL manually:\n" + paymentResult.CheckoutUrl, "Checkout Error");
                    }
                    return;
                }
                else
                {
                    HandlePaymentError(new Exception(paymentResult.Error));
                }
            }
            catch (Exception ex)
            {
                HandlePaymentError(ex);
            }
        }

        /// <summary>
        /// Async void poll for subscription activation. It starts only if none is running, waits 2
        /// s, then makes up to 120 status requests 3 s apart, which is about six minutes plus
        /// request time. Exceptions count as spent attempts. An active status stops the loop and
        /// runs HandleSubscriptionActivated on the UI dispatcher.
        /// </summary>
        private async void StartSubscriptionStatusPolling()
        {
            if (_isPolling)
                return;
                
            _isPolling = true;
            int attempts = 0;
            const int maxAttempts = 120;

            await Task.Delay(2000);

            // Clearing _isPolling elsewhere ends the loop before the next request. The in-flight
            // request still finishes first.
            while (attempts < maxAttempts && _isPolling)
            {
                attempts++;

                try
                {
                    var statusCheck = await _proxyClient.GetSubscriptionStatusAsync(forceRefresh: true);
                    if (statusCheck.Success && statusCheck.Data != null && statusCheck.Data.IsActive)
                    {
                        _isPolling = false;
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            HandleSubscriptionActivated();
                        });
                        return;
                    }
                }
                catch (Exception)
                {
                }

                await Task.Delay(3000);
            }
            // Fewer than 120 attempts here means the loop was stopped from outside, so it returns
            // without reporting anything. Only a full run of attempts reports the timeout.
            if (attempts < maxAttempts) return;

            _isPolling = false;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                HandleSubscriptionError();
            });
        }

        /// <summary>
        /// Clears both polling flags so that running polls stop at their next check. Without a back
        /// button the window just closes. Otherwise a WelcomePage is created now, and the
        /// close-and-show swap is queued at Background priority so it runs after higher-priority
        /// dispatcher work already pending.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _isPolling = false;
            _isVerificationPolling = false;
            
            if (_hideBackButton)
            {
                Close();
            }
            else
            {
                var welcomePage = new WelcomePage();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Close();
                    welcomePage.Show();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Stops both polls, then decides where to go. A logged-out user goes to WelcomePage. A
        /// logged-in user goes to DisplaySelectionPage if HasActiveSubscriptionAsync reports true,
        /// and otherwise to WelcomePage. An exception from that check also leads to WelcomePage.
        /// </summary>
        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _isPolling = false;
            _isVerificationPolling = false;
            
            if (!_proxyClient.IsAuthenticated)
            {
                var welcomePage = new WelcomePage();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Close();
                    welcomePage.Show();
                }), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            
            try
            {
                var hasActiveSubscription = await _proxyClient.HasActiveSubscriptionAsync();
                if (hasActiveSubscription)
                {
                    var displaySelectionPage = new DisplaySelectionPage();
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Close();
                        displaySelectionPage.Show();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                {
                    var welcomePage = new WelcomePage();
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Close();
                        welcomePage.Show();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch (Exception)
            {
                var welcomePage = new WelcomePage();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Close();
                    welcomePage.Show();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Runs on the UI thread when the poll sees an active subscription. It clears the client's
        /// subscription cache so later status reads fetch fresh data. It then closes every open
        /// NotificationWindow, ignoring failures, shows a non-blocking success notice, and closes
        /// or navigates to DisplaySelectionPage.
        /// </summary>
        private void HandleSubscriptionActivated()
        {
            _isPolling = false;
            
            _proxyClient.ClearSubscriptionCache();
            
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var notificationWindow in Application.Current.Windows.OfType<NotificationWindow>().ToList())
                    {
                        notificationWindow.Close();
                    }
                });
            }
            catch (Exception)
            {
            }
            
            NotificationWindow.ShowNonBlocking("Subscription activated successfully!", "Success");
            
            if (_hideBackButton)
            {
                Close();
            }
            else
            {
                var displaySelectionPage = new DisplaySelectionPage();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Close();
                    displaySelectionPage.Show();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Reached only when all 120 status checks ran out without an active subscription. It warns
        /// the user, then closes the window or returns to WelcomePage.
        /// </summary>
        private void HandleSubscriptionError()
        {
            NotificationService.ShowWarning("Subscription activation timed out. Please check your email or try again.", "Subscription Error");

            if (_hideBackButton)
            {
                Close();
            }
            else
            {
                var welcomePage = new WelcomePage();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Close();
                    welcomePage.Show();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Sorts payment failures by their message text, ignoring case. Messages containing "active
        /// subscription" or "subscription exist" get an informational notice. Anything else is
        /// shown as an error with the message appended.
        /// </summary>
        private void HandlePaymentError(Exception ex)
        {
            string errorMessage = ex.Message ?? "";
            if (errorMessage.Contains("active subscription", StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("subscription exist", StringComparison.OrdinalIgnoreCase))
            {
                NotificationService.ShowInfo("You already have an active subscription.", "Active Subscription");
            }
            else
            {
                NotificationService.ShowError("Unable to process payment: " + errorMessage, "Payment Error");
            }
        }

        /// <summary>
        /// True for a null-safe plan whose lowercased name contains "starter" or "basic", or equals
        /// "start". For example, "Basic Plus" and "Starter" count, but "Pro" does not.
        /// </summary>
        private bool IsStarterPackage(SubscriptionPlan plan)
        {
            if (plan?.Name == null)
            {
                return false;
            }

            var planName = plan.Name.ToLower();
            return planName.Contains("starter") ||
                   planName.Contains("basic") ||
                   planName.Equals("start", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recognises one-time wording without regard to case. "one-time", "onetime" and "lifetime"
        /// must be the whole text, while "one time", "single payment" and "one-off" may appear
        /// anywhere. For example, "One Time Fee" matches, but "lifetime access" does not. Empty or
        /// null text returns false.
        /// </summary>
        private bool IsOneTimePayment(string billingText)
        {
            if (string.IsNullOrEmpty(billingText))
            {
                return false;
            }

            return billingText.Equals("one-time", StringComparison.OrdinalIgnoreCase) ||
                   billingText.Equals("onetime", StringComparison.OrdinalIgnoreCase) ||
                   billingText.Equals("lifetime", StringComparison.OrdinalIgnoreCase) ||
                   billingText.Contains("one time", StringComparison.OrdinalIgnoreCase) ||
                   billingText.Contains("single payment", StringComparison.OrdinalIgnoreCase) ||
                   billingText.Contains("one-off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the settings window and passes it this window as the first argument. This window
        /// is hidden, not closed, so it and its loaded state stay alive. Errors while opening are
        /// shown to the user and this window stays visible.
        /// </summary>
        private void SettingsSubscriptionLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settingsWindow = new SettingsPage(this, 2, true, true);
                settingsWindow.Show();
                this.Hide();
            }
            catch (Exception ex)
            {
                NotificationService.ShowError($"Error opening settings: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Starts the free demo. It needs a logged-in client. If the status explicitly disables the
        /// demo it stops silently, while an unknown status still proceeds. If a valid card is
        /// already on file, it goes straight to ProceedToDemo. Otherwise it requests a card-setup
        /// checkout, remembers its session id, opens it in the browser and polls for completion.
        /// </summary>
        private async Task StartDemoSession()
        {
            try
            {
                if (!_proxyClient.IsAuthenticated)
                {
                    NotificationService.ShowWarning("Please log in to start a demo.", "Authentication Required");
                    return;
                }
                
                if (_currentSubscriptionStatus != null && !_currentSubscriptionStatus.DemoEnabled)
                {
                    return;
                }
                
                var cardResponse = await _proxyClient.CheckCardVerificationAsync();
                
                if (cardResponse.Success && cardResponse.Data != null && cardResponse.Data.HasValidCard)
                {
                    ProceedToDemo();
                    return;
                }
                
                // Reached only when the card check above did not find a valid card, whether
                // because the request failed, returned no data, or reported no card.
                if (!cardResponse.Success || cardResponse.Data == null || !cardResponse.Data.HasValidCard)
                {
                    var setupResponse = await _proxyClient.SetupCardForDemoAsync();
                    
                    // Without a checkout URL there is nothing to open, so the error text from the
                    // setup call is shown, or "Unknown error" if it has none.
                    if (!setupResponse.Success || setupResponse.Data == null || string.IsNullOrEmpty(setupResponse.Data.CheckoutUrl))
                    {
                        NotificationService.ShowError(
                            $"Unable to initiate card verification: {setupResponse.Error ?? "Unknown error"}\n\nPlease try again or contact support.",
                            "Card Verification Error"
                        );
                        return;
                    }

                    // Must be stored before polling starts, because StartCardVerificationPolling
                    // returns immediately when this id is empty.
                    _setupIntentId = setupResponse.Data.SessionId;

                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = setupResponse.Data.CheckoutUrl,
                            UseShellExecute = true
                        });
                        
                        NotificationService.ShowInfoNonBlocking(
                            "Please provide payment method to start the demo.\n\nNo charges will be applied.",
                            "Verification Required"
                        );
                        
                        StartCardVerificationPolling();
                    }
                    catch (Exception)
                    {
                        NotificationService.ShowError(
                            $"Could not open checkout page in browser.\n\nPlease visit this URL manually:\n{setupResponse.Data.CheckoutUrl}",
                            "Browser Error"
                        );
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                NotificationService.ShowError(
                    $"An error occurred: {ex.Message}",
                    "Demo Error"
                );
            }
        }

        /// <summary>
        /// Async void poll for card setup. It needs no poll already running and a stored session
        /// id. After a 2 s wait it makes up to 60 status checks 2 s apart, about two minutes in
        /// total. Exceptions count as attempts. When the status reports CardAdded,
        /// HandleCardVerificationSuccess runs on the UI dispatcher and clears the flag.
        /// </summary>
        private async void StartCardVerificationPolling()
        {
            if (_isVerificationPolling)
                return;

            if (string.IsNullOrEmpty(_setupIntentId))
                return;

            _isVerificationPolling = true;
            int attempts = 0;
            const int maxAttempts = 60;

            await Task.Delay(2000);

            while (attempts < maxAttempts && _isVerificationPolling)
            {
                try
                {
                    attempts++;

                    var statusResponse = await _proxyClient.CheckCardSetupStatusAsync(_setupIntentId);

                    if (statusResponse.Success && statusResponse.Data != null && statusResponse.Data.CardAdded)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            HandleCardVerificationSuccess();
                        });
                        return;
                    }
                }
                catch (Exception)
                {
                }

                await Task.Delay(2000);
            }
            // As in the subscription poll, fewer than the maximum attempts means an outside stop,
            // so nothing is reported. Only a full run triggers the timeout notice.
            if (attempts < maxAttempts) return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                HandleCardVerificationTimeout();
            });
        }

        /// <summary>
        /// Clears the verification flag, closes every open NotificationWindow, then continues to
        /// the demo. Unlike the subscription path, an exception while closing windows is not caught
        /// here.
        /// </summary>
        private void HandleCardVerificationSuccess()
        {
            _isVerificationPolling = false;
            
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var notificationWindow in Application.Current.Windows.OfType<NotificationWindow>().ToList())
                {
                    notificationWindow.Close();
                }
            });

            ProceedToDemo();
        }

        /// <summary>
        /// Switches the shared client into demo mode before leaving. Any page opened afterwards
        /// through the same client therefore sees demo mode. The window then closes, or is replaced
        /// by DisplaySelectionPage.
        /// </summary>
        private void ProceedToDemo()
        {
            _proxyClient.SetDemoMode(true);

            if (_hideBackButton)
            {
                Close();
            }
            else
            {
                var displaySelectionPage = new DisplaySelectionPage();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Close();
                    displaySelectionPage.Show();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Clears the flag so a later demo attempt can start a new poll. The window stays open so
        /// the user can retry.
        /// </summary>
        private void HandleCardVerificationTimeout()
        {
            _isVerificationPolling = false;
            
            NotificationService.ShowWarning(
                "Card verification timed out.\n\nPlease try again when ready, or check if the verification was completed in your browser.",
                "Verification Timeout"
            );
        }

        /// <summary>
        /// Highlights the hovered card with a colour chosen by its Tag and a thicker border. Demo
        /// is green, Starter blue, Pro green, Elite amber, and any other name the default blue.
        /// Setting BorderBrush directly replaces the resource reference until MouseLeave restores
        /// it.
        /// </summary>
        private void SubscriptionCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border border)
            {
                var planName = border.Tag as string;
                System.Windows.Media.SolidColorBrush hoverColor;
                
                if (planName != null && planName.Equals("Demo", StringComparison.OrdinalIgnoreCase))
                {
                    hoverColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
                }
                else if (planName != null && planName.Equals("Starter", StringComparison.OrdinalIgnoreCase))
                {
                    hoverColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 123, 255));
                }
                else if (planName != null && planName.Equals("Pro", StringComparison.OrdinalIgnoreCase))
                {
                    hoverColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69));
                }
                else if (planName != null && planName.Equals("Elite", StringComparison.OrdinalIgnoreCase))
                {
                    hoverColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7));
                }
                else
                {
                    hoverColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 150, 255));
                }
                
                border.BorderBrush = hoverColor;
                border.BorderThickness = new Thickness(3);
            }
        }

        /// <summary>
        /// Restores the BorderColor resource reference and the 2-unit border, undoing both changes
        /// made on MouseEnter. This keeps the resting border in step with that resource.
        /// </summary>
        private void SubscriptionCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border border)
            {
                border.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
                border.BorderThickness = new Thickness(2);
            }
        }
    }
}
