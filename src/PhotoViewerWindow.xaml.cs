/*
 * Displays full-size images from a list of paths one at a time, starting at a given position. The
 * title shows the file name and a 1-based position, and the arrow keys move within the list
 * without wrapping while Escape closes. WebP files are decoded by ImageSharp and re-encoded to PNG
 * in memory for WPF, while other formats go straight to BitmapImage. The Properties button opens a
 * modal window for whichever image is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp;

namespace FoGa
{
    public partial class PhotoViewerWindow : Window
    {
        private readonly List<string> _images;
        private int _currentIndex;

        public PhotoViewerWindow(List<string> images, int startIndex)
        {
            InitializeComponent();

            _images = images;
            // startIndex must be a valid index: _images[index] throws outside the try block, for
            // example when the list is empty.
            ShowImage(startIndex);
        }

        // === Методы ===

        // Показывает изображение списка с указанным номером
        private void ShowImage(int index)
        {
            _currentIndex = index;
            string imagePath = _images[index];
            // For index 0 in a list of 12, the title ends with "(1 из 12)".
            Title = $"{Path.GetFileName(imagePath)} ({index + 1} из {_images.Count})";

            try
            {
                PhotoImage.Source = LoadImage(imagePath);
            }
            catch (Exception ex)
            {
                // _currentIndex is already updated, so arrow navigation continues from the image
                // that failed to load.
                PhotoImage.Source = null;
                MessageBox.Show($"Ошибка при открытии изображения: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Загружает изображение целиком, не оставляя файл открытым
        private static BitmapImage LoadImage(string imagePath)
        {
            using (var stream = new MemoryStream())
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes EndInit read the whole image, so the memory stream can be disposed
                // when the using block ends and the file is not kept open.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;

                // WebP декодируется через ImageSharp, как в ImageHelper
                if (Path.GetExtension(imagePath).ToLowerInvariant() == ".webp")
                {
                    using (var image = SixLabors.ImageSharp.Image.Load(imagePath))
                    {
                        image.SaveAsPng(stream);
                    }
                    // SaveAsPng leaves the stream position at its end; without the rewind the
                    // decoder would find no data.
                    stream.Position = 0;
                    bitmap.StreamSource = stream;
                }
                else
                {
                    // new Uri needs an absolute path; a relative one throws UriFormatException,
                    // which ShowImage reports.
                    bitmap.UriSource = new Uri(imagePath);
                }

                bitmap.EndInit();
                return bitmap;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // At the first image Left does nothing, and at the last image Right does nothing.
            if (e.Key == Key.Left && _currentIndex > 0)
            {
                ShowImage(_currentIndex - 1);
            }
            else if (e.Key == Key.Right && _currentIndex < _images.Count - 1)
            {
                ShowImage(_currentIndex + 1);
            }
            else if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Properties_Click(object sender, RoutedEventArgs e)
        {
            // The current index is used, so after navigating the properties belong to the image on
            // screen.
            var propertiesWindow = new PhotoPropertiesWindow(_images[_currentIndex]);
            propertiesWindow.Owner = this;
            propertiesWindow.ShowDialog();
        }
    }
}
