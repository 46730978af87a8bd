/*
 * Shows an exception's full text on a phone page and logs it when the page is navigated to. The
 * static Exception property must be set before navigating here, since OnNavigatedTo calls ToString
 * on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Obritia.Utilities;

namespace Obritia.BelnoVio
{
    public partial class ExceptionPage : PhoneApplicationPage
    {
        public static Exception Exception { get; set; }

        // Constructor
        public ExceptionPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // clear back stack
            while (this.NavigationService.CanGoBack)
            {
                // Emptying the back stack keeps the back key from returning to the pages left
                // behind.
                this.NavigationService.RemoveBackEntry();
            }

            StackMessageTextBlock.Text = Exception.ToString();

            // The file name comes from the current time in file-time ticks, so each visit writes a
            // separate log.
            ObritiaDebug.WriteLog(DateTime.Now.ToFileTime().ToString() + ".log", Exception);
        }
    }
}
