/*
 * Shows the images of one folder as a gallery of tiles and keeps each tile's thumbnail current as
 * thumbnails are produced in the background. LoadFolder fills the observable list bound to
 * PhotoList, giving each tile whatever thumbnail ImageHelper already has, then hands the paths to
 * ImageHelper in two batches. ImageHelper reports each finished thumbnail through its static
 * ThumbnailReady event, and the handler swaps the tile's image on the UI thread. Choosing a folder
 * or refreshing clears caches and reloads, and closing the window stops background processing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace FoGa
{
    public partial class MainWindow : Window
    {
        // Примерно столько миниатюр помещается в одно окно
        private const int FirstPageSize = 30;

        /// <summary>
        /// Extensions are compared after ToLowerInvariant, so "PHOTO.JPG" is listed, while files
        /// with no extension get "" and are skipped.
        /// </summary>
        private static readonly string[] SupportedExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".webp" };

        private readonly ObservableCollection<PhotoItem> _photos = new ObservableCollection<PhotoItem>();

        public MainWindow()
        {
            InitializeComponent();

            PhotoList.ItemsSource = _photos;
            // Subscribing before LoadFolder on the next line ensures notifications from the first
            // load reach the handler.
            ImageHelper.ThumbnailReady += ImageHelper_ThumbnailReady;
            LoadFolder(Settings.Instance.AlbumStoragePath);
        }

        // === Методы ===

        // Загружает фотографии папки в список и запускает создание миниатюр
        private void LoadFolder(string folderPath)
        {
            try
            {
                // CreateDirectory does nothing for an existing folder, and for a missing one it
                // creates it, so a fresh path shows an empty gallery instead of an error.
                Directory.CreateDirectory(folderPath);
                FolderPath.Text = folderPath;
                // Clearing first keeps a reload from duplicating tiles.
                _photos.Clear();

                // GetFiles lists only the top level of the folder; sorting by full path fixes the
                // tile order, which is also the order the viewer steps through.
                var imagePaths = Directory.GetFiles(folderPath)
                    .Where(file => SupportedExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    .OrderBy(file => file)
                    .ToList();

                foreach (var imagePath in imagePaths)
                {
                    // The initial thumbnail comes from GetThumbPathWithoutProcessing;
                    // ThumbnailReady later replaces it with the one from GetThumbnailPath.
                    _photos.Add(new PhotoItem(imagePath)
                    {
                        Thumbnail = ImageHelper.GetThumbnailBitmap(ImageHelper.GetThumbPathWithoutProcessing(imagePath))
                    });
                }

                // Первая страница создаётся сразу, остальные ставятся в очередь
                _ = ImageHelper.ForceLoadFirstPageThumbnails(imagePaths.Take(FirstPageSize).ToList());
                // With 100 images, the first 30 go to ForceLoadFirstPageThumbnails and the other
                // 70 here; with 10 images this list is empty. Both tasks are discarded, so their
                // exceptions are not observed here.
                _ = ImageHelper.PreloadThumbnails(imagePaths.Skip(FirstPageSize).ToList());
            }
            catch (Exception ex)
            {
                // Any failure in creating or listing the folder ends up here, and tiles added
                // before it stay in the list.
                MessageBox.Show($"Ошибка при загрузке папки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Обновляет миниатюру плитки; событие приходит из фонового потока
        private void ImageHelper_ThumbnailReady(object sender, ThumbnailReadyEventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Tiles are matched by exact path string; an event for a path no longer in the
                // list, for example after switching folders, is ignored.
                var photo = _photos.FirstOrDefault(p => p.ImagePath == e.ImagePath);
                if (photo != null)
                {
                    photo.Thumbnail = ImageHelper.GetThumbnailBitmap(ImageHelper.GetThumbnailPath(e.ImagePath));
                }
            });
        }

        private void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Выберите папку с фотографиями",
                InitialDirectory = Settings.Instance.AlbumStoragePath
            };

            // ShowDialog returns bool?, so both cancel (false) and null skip the switch.
            if (dialog.ShowDialog(this) == true)
            {
                ImageHelper.ClearMemoryCache();
                Settings.Instance.AlbumStoragePath = dialog.FolderName;
                try
                {
                    // A failed save is only reported; the chosen folder is still loaded below, but
                    // will not be remembered on the next start.
                    Settings.Instance.Save();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при сохранении настроек: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                LoadFolder(dialog.FolderName);
            }
        }

        private void RefreshThumbnails_Click(object sender, RoutedEventArgs e)
        {
            ImageHelper.ClearThumbnailCache();
            ImageHelper.ClearMemoryCache();
            LoadFolder(Settings.Instance.AlbumStoragePath);
        }

        // Открывает просмотр фотографий папки с выбранной
        private void PhotoItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A copy of the current paths and the tile's index go to the viewer, so a later reload
            // does not change the list it navigates.
            if (((ListBoxItem)sender).DataContext is PhotoItem photo)
            {
                var viewer = new PhotoViewerWindow(_photos.Select(p => p.ImagePath).ToList(), _photos.IndexOf(photo));
                viewer.Owner = this;
                viewer.Show();
            }
        }

        private void Properties_Click(object sender, RoutedEventArgs e)
        {
            // The sender's DataContext is the tile's PhotoItem, so this works from any element
            // inside a tile.
            if (((FrameworkElement)sender).DataContext is PhotoItem photo)
            {
                var propertiesWindow = new PhotoPropertiesWindow(photo.ImagePath);
                propertiesWindow.Owner = this;
                propertiesWindow.ShowDialog();
            }
        }

        // Проверка обновлений ждёт DNS-запроса, поэтому идёт не в потоке интерфейса
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Task.Run keeps the check off the UI thread, and the returned task is discarded.
            _ = Task.Run(Internet.CheckForUpdatesInBackgroundAsync);
        }

        // Останавливает фоновое создание миниатюр и сохраняет их кэш
        private void Window_Closed(object sender, EventArgs e)
        {
            ImageHelper.StopThumbnailProcessor();
        }

        // Плитка галереи: путь к фотографии и её миниатюра
        public class PhotoItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Only Thumbnail raises PropertyChanged; ImagePath never changes after construction,
            /// and FileName is derived from it.
            /// </summary>
            private BitmapImage _thumbnail;

            public PhotoItem(string imagePath)
            {
                ImagePath = imagePath;
            }

            public string ImagePath { get; }

            public string FileName => Path.GetFileName(ImagePath);

            public BitmapImage Thumbnail
            {
                get => _thumbnail;
                set
                {
                    _thumbnail = value;
                    // The notification is raised on every set, even with the same bitmap, which
                    // makes the bound image redraw.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
