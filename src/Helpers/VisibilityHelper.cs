/*
 * Maps a bool to XAML `Visibility`: `True` shows the element on true, `False` shows it on false,
 * and the hidden state is `Collapsed`, so the element takes no layout space.
 */
using Microsoft.UI.Xaml;


namespace alteNor.Helpers
{
    internal static class VisibilityHelper
    {
        public static Visibility True(bool value)
            => value ? Visibility.Visible : Visibility.Collapsed;

        public static Visibility False(bool value)
            => value ? Visibility.Collapsed : Visibility.Visible;
    }
}
