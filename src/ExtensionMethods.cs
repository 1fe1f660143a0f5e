using System.Windows;

namespace MultiMediaCenter
    {
    public static class ExtensionMethods
        {
        /// <summary>
        /// Removing first keeps at most one TryFocus handler attached, even across repeated calls.
        /// </summary>
        public static void FocusWhenReady( this FrameworkElement element )
            {
            // Make sure we don't add more than one handler
            // ( in case this method is called multiple times
            // and the element isn't unloaded/reloaded. )
            element.Loaded -= new RoutedEventHandler( TryFocus );

            // Focus() is called at once only on a loaded, focusable element; otherwise it is
            // deferred to Loaded, where TryFocus checks again and does nothing if the element
            // still can't take focus.
            if ( element.IsLoaded && element.Focusable )
                element.Focus();
            else
                element.Loaded += new RoutedEventHandler( TryFocus );
            }

        public static void TryFocus( object sender, RoutedEventArgs e )
            {
            // Any sender that isn't a FrameworkElement is ignored.
            FrameworkElement frameworkElement = sender as FrameworkElement;

            // Sanity check
            if ( frameworkElement != null &&
                 frameworkElement.Focusable )
                {
                frameworkElement.Focus();
                }
            }
        }
    }
