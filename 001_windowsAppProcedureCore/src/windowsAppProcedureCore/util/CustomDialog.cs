/*
 * Builds a simple window in code: a message text block stacked above two buttons whose labels the
 * caller supplies. Each button only shows a fixed message box; neither closes the dialog or
 * reports which one was pressed.
 */
using System.Windows;
using System.Windows.Controls;

namespace windowsAppProcedureCore.util
{
    public class CustomDialog : Window
    {
        private TextBlock dialogContent;

        public CustomDialog(string title, string content, string button1Text, string button2Text)
        {
            Title = title;

            // 创建自定义对话框内容
            dialogContent = new TextBlock();
            dialogContent.Text = content;
            dialogContent.Margin = new Thickness(10);

            // 创建自定义按钮
            var button1 = new Button();
            button1.Content = button1Text;
            button1.Click += Button1_Click;

            var button2 = new Button();
            button2.Content = button2Text;
            button2.Click += Button2_Click;

            // 创建自定义布局
            var stackPanel = new StackPanel();
            // The StackPanel lays out the text and both buttons vertically in the order they are
            // added, and each button stretches to the window's width.
            stackPanel.Children.Add(dialogContent);
            stackPanel.Children.Add(button1);
            stackPanel.Children.Add(button2);

            // 设置自定义布局为窗口内容
            Content = stackPanel;
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            // 在按钮1的点击事件中进行操作
            MessageBox.Show("Button 1 Clicked!");
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            // 在按钮2的点击事件中进行操作
            MessageBox.Show("Button 2 Clicked!");
        }
    }
}
