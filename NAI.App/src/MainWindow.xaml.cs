/*
 * Main window code-behind that loads AppSettings into a new MainViewModel and restores the saved
 * window rectangle at construction. On closing, it writes placement and view-model state back into
 * that same settings object and saves it. Most of the code runs a character-name suggestion popup
 * under CharacterInput: typing refreshes the list through the view model, Up/Down/Enter/Tab/Escape
 * navigate, accept or close it, and clicking an item accepts it. Moving, resizing, deactivating,
 * losing focus or scrolling the detail panel closes the popup. Gallery handlers forward the
 * selection to the view model and open an image viewer on double-click.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NAI.App.Services;
using NAI.App.ViewModels;
using NAI.Core.Characters;

namespace NAI.App;

public partial class MainWindow : Window
{
    private readonly AppSettingsService _settingsService = new();
    private readonly AppSettings _settings;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// True only while an accepted suggestion is being written to the view model, so any
    /// TextChanged raised meanwhile does not reopen the popup.
    /// </summary>
    private bool _suppressCharacterSuggest;

    public MainWindow()
    {
        InitializeComponent();

        // One settings instance lives as long as the window; OnClosing writes into this same
        // object before saving it.
        _settings = _settingsService.Load();
        _viewModel = new MainViewModel();
        _viewModel.ApplySettings(_settings);
        DataContext = _viewModel;
        // Runs after InitializeComponent, so saved size, position and maximized state override
        // whatever the XAML set.
        RestoreWindowPlacement(_settings);

        // テキスト上で開閉したポップアップを残すとゴーストが漂う。位置が動く
        // 操作・非アクティブ化・入力欄の外へのフォーカス移動で一律に閉じる。
        Deactivated += (_, _) => CloseCharacterSuggestions();
        LocationChanged += (_, _) => CloseCharacterSuggestions();
        SizeChanged += (_, _) => CloseCharacterSuggestions();
    }

    private void OnCharacterInputTextChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes made while the box lacks keyboard focus never open the popup, and changes
        // during AcceptCharacterSuggestion are ignored by the flag.
        if (_suppressCharacterSuggest || !CharacterInput.IsKeyboardFocusWithin) return;
        // Blank text closes the popup here; only Down opens it for an empty query.
        ShowCharacterSuggestions(openWhenEmpty: false);
    }

    private void OnCharacterInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Read once before the switch, so a Down press on a closed popup can open it and select
        // the first item in the same key press.
        var popupOpen = CharacterSuggestPopup.IsOpen;

        switch (e.Key)
        {
            case Key.Up when popupOpen:
                MoveCharacterSuggestion(-1);
                e.Handled = true;
                break;
            case Key.Enter when popupOpen:
                if (CharacterSuggestList.SelectedItem is CharacterNameEntry selected)
                    AcceptCharacterSuggestion(selected);
                else
                    CloseCharacterSuggestions();
                e.Handled = true;
                break;
            // Unlike Enter, Tab is not marked handled, so focus still moves on to the next control
            // after accepting.
            case Key.Tab when popupOpen:
                if (CharacterSuggestList.SelectedItem is CharacterNameEntry chosen)
                    AcceptCharacterSuggestion(chosen);
                else
                    CloseCharacterSuggestions();
                break;
            case Key.Escape when popupOpen:
                CloseCharacterSuggestions();
                e.Handled = true;
                break;
            // Down is always marked handled; on a closed popup it lists suggestions even for empty
            // text, and Move(1) from index -1 selects the first item.
            case Key.Down:
                if (popupOpen)
                {
                    MoveCharacterSuggestion(1);
                }
                else if (ShowCharacterSuggestions(openWhenEmpty: true))
                {
                    MoveCharacterSuggestion(1);
                }

                e.Handled = true;
                break;
        }
    }

    private void OnCharacterInputLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // ポップアップの項目クリックでは閉じず、その項目を採用する。
        if (CharacterSuggestPopup.IsMouseOver) return;
        CloseCharacterSuggestions();
    }

    private void OnCharacterSuggestionClicked(object sender, MouseButtonEventArgs e)
    {
        // Walks up visual parents from the clicked element until a ListBoxItem bound to a
        // CharacterNameEntry is found; clicks elsewhere in the popup accept nothing, and the walk
        // stops at null or a non-visual element.
        for (var origin = e.OriginalSource as DependencyObject; origin is Visual; origin = VisualTreeHelper.GetParent(origin))
        {
            if (origin is not ListBoxItem item) continue;
            if (item.DataContext is not CharacterNameEntry entry) continue;

            AcceptCharacterSuggestion(entry);
            // Focus goes back to the input so typing and arrow keys keep working after a mouse
            // pick.
            CharacterInput.Focus();
            e.Handled = true;
            break;
        }
    }

    private void OnDetailScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // 詳細パネル自身のスクロールだけを追う。
        // 開いた候補ポップアップはスクロールに追従しないため閉じる。
        if (!ReferenceEquals(e.OriginalSource, sender)) return;

        // ScrollChanged also fires when only the extent or viewport size changes; only a real
        // offset change closes the popup.
        if (e.VerticalChange != 0 || e.HorizontalChange != 0)
            CloseCharacterSuggestions();
    }

    private bool ShowCharacterSuggestions(bool openWhenEmpty)
    {
        var query = CharacterInput.Text;
        if (!openWhenEmpty && string.IsNullOrWhiteSpace(query))
        {
            CloseCharacterSuggestions();
            return false;
        }

        var count = _viewModel.UpdateCharacterSuggestions(query);
        // Each refresh clears the selection, so Enter closes without accepting until Up or Down
        // picks an item.
        CharacterSuggestList.SelectedIndex = -1;
        // The return value tells the Down handler whether there is anything to select.
        CharacterSuggestPopup.IsOpen = count > 0;
        return count > 0;
    }

    private void MoveCharacterSuggestion(int delta)
    {
        var count = CharacterSuggestList.Items.Count;
        if (count == 0) return;

        // Clamped to -1..count-1 with no wraparound: with 3 items, Up from 0 gives -1 (nothing
        // selected, no scroll), and Down from 2 stays at 2.
        var next = Math.Clamp(CharacterSuggestList.SelectedIndex + delta, -1, count - 1);
        CharacterSuggestList.SelectedIndex = next;
        if (next >= 0)
            CharacterSuggestList.ScrollIntoView(CharacterSuggestList.Items[next]);
    }

    private void AcceptCharacterSuggestion(CharacterNameEntry entry)
    {
        // The finally clears the flag even if the view-model setter throws, so later typing still
        // opens suggestions.
        _suppressCharacterSuggest = true;
        try
        {
            _viewModel.CorrectedCharacter = entry.Name;
        }
        finally
        {
            _suppressCharacterSuggest = false;
        }
        // Caret is placed after the accepted name.
        CharacterInput.CaretIndex = CharacterInput.Text.Length;
        CloseCharacterSuggestions();
    }

    private void CloseCharacterSuggestions()
    {
        if (CharacterSuggestPopup.IsOpen) CharacterSuggestPopup.IsOpen = false;
    }

    private void OnGalleryItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The sender must be the gallery element whose DataContext is the ImageItemViewModel.
        if (sender is not FrameworkElement { DataContext: ImageItemViewModel item }) return;

        // 採用チェックボックスのクリックではビューアを開かない。
        if (IsInsideCheckBox(e.OriginalSource as DependencyObject)) return;

        e.Handled = true;

        // このウィンドウを親にして開く。
        var error = ImageViewerWindow.Open(this, item.FullPath);
        // Open returns null on success or an error text, which is shown in the status bar together
        // with the file name.
        if (error is not null) _viewModel.Status = $"画像を開けませんでした: {item.FileName}（{error}）";
    }

    private static bool IsInsideCheckBox(DependencyObject? element)
    {
        // Stops at the first CheckBox ancestor, or at null or a non-visual element.
        for (; element is Visual; element = VisualTreeHelper.GetParent(element))
            if (element is CheckBox)
                return true;
        return false;
    }

    private void OnGallerySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Passes the full current selection and the last item added by this change; lastAdded is
        // null when the change only removed items.
        var all = ((ListBox)sender).SelectedItems.Cast<ImageItemViewModel>().ToList();
        var lastAdded = e.AddedItems.Cast<ImageItemViewModel>().LastOrDefault();
        _viewModel.UpdateSelection(all, lastAdded);
    }

    /// <summary>前回のウィンドウ位置を、画面内に収まる場合だけ復元する。</summary>
    private void RestoreWindowPlacement(AppSettings s)
    {
        // `is not > 0` is also true for null, so a missing or non-positive saved size skips the
        // whole restore, position included.
        if (s.WindowWidth is not > 0 || s.WindowHeight is not > 0) return;

        var width = s.WindowWidth.Value;
        var height = s.WindowHeight.Value;

        // Position is applied only when both coordinates exist and pass IsOnScreen; otherwise the
        // XAML startup location stays, but the saved size is still applied.
        if (s.WindowLeft is { } left && s.WindowTop is { } top && IsOnScreen(left, top, width))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }

        Width = width;
        Height = height;

        // Maximizing after setting the normal bounds makes "restore" return to the saved
        // rectangle.
        if (s.WindowMaximized)
            WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// タイトルバーを掴んで操作できる程度に、どれかの画面に重なっているか。
    /// モニタ構成が変わって左上が配置外になった場合は復元しない。
    /// </summary>
    private static bool IsOnScreen(double left, double top, double width)
    {
        var screenLeft = SystemParameters.VirtualScreenLeft;
        var screenTop = SystemParameters.VirtualScreenTop;
        var screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
        var screenBottom = screenTop + SystemParameters.VirtualScreenHeight;

        const double grab = 80;
        // At least 80 px of the width must overlap the virtual screen: with a screen spanning
        // 0..1920, a width of 800 and left = -700 gives 20 > 0, which passes; left = 1850 gives
        // 1930, which is not < 1920, so it fails.
        var horizontal = left + width - grab > screenLeft && left + grab < screenRight;
        // The top edge itself must lie on screen and at least 80 px above its bottom, so a window
        // whose top is above the screen is rejected.
        var vertical = top >= screenTop && top < screenBottom - grab;
        return horizontal && vertical;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Window placement is captured first, then the view model adds its own fields, and a
        // single Save writes both.
        CaptureWindowPlacement(_settings);
        _viewModel.CaptureSettings(_settings);
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// 元に戻す操作で復元される矩形（通常表示の位置・サイズ）を保存する。
    /// 最大化のまま閉じても、次回は最大化した状態で開く。
    /// </summary>
    private void CaptureWindowPlacement(AppSettings s)
    {
        s.WindowMaximized = WindowState == WindowState.Maximized;

        // RestoreBounds holds the normal-state rectangle even while maximized; it is empty if the
        // window never reached a normal state, hence the fallback to the current bounds.
        var bounds = RestoreBounds;
        if (bounds.IsEmpty) bounds = new Rect(Left, Top, Width, Height);

        // A zero-size rectangle leaves the previously saved position and size untouched.
        if (bounds.Width > 0 && bounds.Height > 0)
        {
            s.WindowLeft = bounds.Left;
            s.WindowTop = bounds.Top;
            s.WindowWidth = bounds.Width;
            s.WindowHeight = bounds.Height;
        }
    }
}
