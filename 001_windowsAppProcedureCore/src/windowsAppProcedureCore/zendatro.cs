/*
 * Declares a small result type and an event-args wrapper for it, and a test window whose handlers
 * are empty apart from logging left-button presses and releases. Also declares the AppMenuItem
 * data class that AppMenu turns into menu items.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace windowsAppProcedureCore
{
    public class MessageResult
    {
        public bool IsYes { get; set; }
    }

    public class MessageBoxEventArgs : EventArgs
    {
        public MessageResult Result { get; set; }
    }

    public partial class WindowTest : Window
    {
        public WindowTest()
        {
            // Loads the XAML half of this partial class, which creates the window's elements.
            InitializeComponent();
        }


        private static void MenuItem1_Click(object sender, RoutedEventArgs e)
        {
        }

        private static void MenuItem2_Click(object sender, RoutedEventArgs e)
        {
        }


        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }


        private void Window_LocationChanged(object sender, EventArgs e)
        {
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            windowsAppProcedure.util.LogUtil.i("鼠标按下");
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            windowsAppProcedure.util.LogUtil.i("鼠标抬起");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}

namespace windowsAppProcedureCore.util
{

    /// <summary>
    /// Plain data for one menu entry. AppMenu.CreateItem reads it once when the menu is built, so
    /// later edits do not change a menu that is already built.
    /// </summary>
    public sealed class AppMenuItem
    {
        public string? Header { get; set; }          // 显示文字
        public string? Glyph { get; set; }           // 图标字形（fluent emoji，需在 XAML 用 Emoji UI 字体族渲染）
        public string? Shortcut { get; set; }        // 右侧快捷键
        public bool IsSeparator { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsDanger { get; set; }           // 删除等危险项标红
        public Action? Click { get; set; }

        /// <summary>
        /// Get-only, so callers fill a submenu by adding to this list rather than replacing it.
        /// </summary>
        public List<AppMenuItem> Children { get; } = new();  // 有子项就渲染为子菜单

        /// <summary>
        /// A separator needs only IsSeparator. Of covers the common text item, leaving Shortcut
        /// empty and IsEnabled true.
        /// </summary>
        public static AppMenuItem Separator() => new() { IsSeparator = true };
        public static AppMenuItem Of(string header, Action? click = null, string? glyph = null, bool isDanger = false) =>
            new() { Header = header, Click = click, Glyph = glyph, IsDanger = isDanger };
    }
}
