/*
 * A binding converter that turns a Stream into a BitmapImage. Any value that is not a Stream, null
 * included, gives null, and converting back throws NotSupportedException.
 */
using System;

namespace Obritia.Utilities
{
    public class ImageStreamToBitmapConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter 成员

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var stream = value as System.IO.Stream;
            if (stream == null) return null;
            var bimage = new System.Windows.Media.Imaging.BitmapImage();
            bimage.SetSource(stream);
            return bimage;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
