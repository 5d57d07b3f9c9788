/*
 * Notice window whose OK button hides it instead of closing it, so its owner can show the same
 * instance again.
 */
using System.Windows;
using System.Windows.Controls;

namespace TitloviTest
{
    public partial class winObavijest : Window 
    {
        public winObavijest()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}
