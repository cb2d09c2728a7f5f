/*
 * Shows the properties of one image file in a dialog window. The constructor checks the path and
 * then LoadImageProperties fills named text fields from the file's system entry, the decoded
 * bitmap frame and its EXIF metadata, with helpers formatting the size, format name and bit depth.
 * A separate converter maps null to Collapsed and any other value to Visible for bindings. The
 * copy button puts the text of the folder field on the clipboard.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.IO;
using System.Windows.Media.Imaging;

namespace FoGa
{
    /// <summary>
    /// One-way converter for bindings: Collapsed removes the element from layout entirely, so an
    /// absent value leaves no empty gap.
    /// </summary>
    public class NullToVisibilityConverter : IValueConverter
    {
        // === Методы конвертора ===

        // Конвертирует null -> Collapsed, не null -> Visible
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value == null ? Visibility.Collapsed : Visibility.Visible;
        }

        // Обратная конвертация не поддерживается
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public partial class PhotoPropertiesWindow : Window
    {
        public PhotoPropertiesWindow(string imagePath)
        {
            // Must run first so the named text fields exist before LoadImageProperties writes to
            // them.
            InitializeComponent();

            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                MessageBox.Show("Файл не найден.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                // WPF cannot show a window closed before it was shown, so the window closes as soon
                // as it has loaded and the caller's ShowDialog returns. The return keeps
                // LoadImageProperties from running for a missing path.
                Loaded += (s, e) => this.Close();
                return;
            }

            // Runs in the constructor, so all fields are filled before the caller shows the
            // window.
            LoadImageProperties(imagePath);
        }

        // === Методы ===

        // Загружает данные об изображении и отображает их в полях окна
        private void LoadImageProperties(string imagePath)
        {
            // One try covers every step, so a failure such as an undecodable image or an
            // unparseable date shows one message and leaves the fields set before it filled while
            // later fields stay unset by this method.
            try
            {
                FileInfo fileInfo = new FileInfo(imagePath);
                
                // Основная информация
                FileName.Text = fileInfo.Name;
                // Holds only the folder, not the full path; CopyPath_Click copies this same text.
                FilePath.Text = fileInfo.DirectoryName;
                FileSize.Text = FormatFileSize(fileInfo.Length);
                CreationDate.Text = fileInfo.CreationTime.ToString("dd.MM.yyyy HH:mm:ss");
                ModifyDate.Text = fileInfo.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss");

                // Загружаем метаданные изображения
                // OnLoad without DelayCreation reads the file at once and closes it.
                BitmapFrame bitmapFrame = BitmapFrame.Create(
                    new Uri(imagePath),
                    BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad);

                // Разрешение
                Resolution.Text = $"{bitmapFrame.PixelWidth} x {bitmapFrame.PixelHeight} пикселей";

                // Формат
                string extension = Path.GetExtension(imagePath).ToLowerInvariant();
                Format.Text = GetFormatName(extension);

                // Глубина цветности
                BitDepth.Text = GetBitDepth(bitmapFrame);

                // Метаданные
                if (bitmapFrame.Metadata is BitmapMetadata metadata)
                {
                    // Камера
                    string manufacturer = metadata.CameraManufacturer;
                    string model = metadata.CameraModel;
                    // Both parts are required; a frame with only a manufacturer or only a model
                    // shows no camera data.
                    if (!string.IsNullOrEmpty(manufacturer) && !string.IsNullOrEmpty(model))
                    {
                        Camera.Text = $"{manufacturer} {model}";
                    }
                    else
                    {
                        Camera.Text = "Нет данных";
                    }

                    // Дата съемки
                    if (metadata.DateTaken != null)
                    {
                        // DateTime.Parse throws on a string it cannot read, which ends in the
                        // outer catch.
                        DateTaken.Text = DateTime.Parse(metadata.DateTaken).ToString("dd.MM.yyyy HH:mm:ss");
                    }
                    else
                    {
                        DateTaken.Text = "Нет данных";
                    }

                    // Параметры съемки
                    string exposureInfo = "";
                    // The EXIF tags are read by their numeric tag id. A rational tag comes as a
                    // ulong with the numerator in the low 32 bits and the denominator in the high
                    // 32 bits. Each part keeps a trailing space so the next part can be appended.
                    var exposureTime = metadata.GetQuery("/app1/ifd/exif/{ushort=33434}");
                    if (exposureTime is ulong exposureRational)
                    {
                        // Example: a 1/250 s exposure stored as 1 over 250 gives seconds 0.004,
                        // which is under 1, so the text is "Выдержка: 1/250с"; 2 over 1 gives
                        // "Выдержка: 2с".
                        double seconds = (double)(uint)exposureRational / (exposureRational >> 32);
                        exposureInfo += seconds < 1 ? $"Выдержка: 1/{Math.Round(1 / seconds)}с " : $"Выдержка: {seconds:0.#}с ";
                    }

                    var fNumber = metadata.GetQuery("/app1/ifd/exif/{ushort=33437}");
                    // Example: an aperture stored as 28 over 10 gives 2.8 and the text "f/2.8".
                    if (fNumber is ulong fNumberRational)
                        exposureInfo += $"Диафрагма: f/{(double)(uint)fNumberRational / (fNumberRational >> 32):0.#} ";

                    var iso = metadata.GetQuery("/app1/ifd/exif/{ushort=34855}");
                    // Any non-null value is printed through its string form, whatever type the
                    // query returns.
                    if (iso != null)
                        exposureInfo += $"ISO: {iso}";

                    // Empty only when none of the three tags was found.
                    ExposureInfo.Text = !string.IsNullOrEmpty(exposureInfo) ? exposureInfo : "Нет данных";
                }
                else
                {
                    Camera.Text = "Нет данных";
                    DateTaken.Text = "Нет данных";
                    ExposureInfo.Text = "Нет данных";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке свойств изображения: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Возвращает название формата по расширению файла
        private string GetFormatName(string extension)
        {
            // The caller lowercases the extension, so only lowercase cases are needed; an unknown
            // extension is shown without its dot, and a file with no extension gives an empty
            // string.
            return extension switch
            {
                ".jpg" or ".jpeg" => "JPEG (Joint Photographic Experts Group)",
                ".png" => "PNG (Portable Network Graphics)",
                ".gif" => "GIF (Graphics Interchange Format)",
                ".bmp" => "BMP (Bitmap)",
                ".tif" or ".tiff" => "TIFF (Tagged Image File Format)",
                ".heic" => "HEIC (High Efficiency Image Format)",
                ".raw" => "RAW",
                ".webp" => "WEBP (Web Pictures Format)",
                _ => extension.TrimStart('.')
            };
        }

        // Определяет глубину цветности изображения (в битах на пиксель)
        private string GetBitDepth(BitmapFrame bitmapFrame)
        {
            try
            {
                // Bits per pixel of the decoded pixel format, so it reflects the decoded frame
                // rather than a value read from the file header.
                int bitDepth = bitmapFrame.Format.BitsPerPixel;
                return bitDepth switch
                {
                    1 => "1 бит",
                    8 => "8 бит",
                    16 => "16 бит",
                    24 => "24 бит",
                    32 => "32 бит",
                    48 => "48 бит",
                    _ => $"{bitmapFrame.Format.BitsPerPixel} бит"
                };
            }
            catch
            {
                // Any failure reading the format yields the same placeholder as missing metadata.
                return "Нет данных";
            }
        }

        /// <summary>
        /// Divides by 1024 until the rounded quotient falls below 1 and picks the suffix by how
        /// many divisions were made, printing one decimal.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] suffix = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            int i = 0;
            decimal number = bytes;

            // Rounds rather than compares, so a value just over half the next unit moves up: 600
            // bytes gives 600/1024 ≈ 0.59, which rounds to 1, so the result is "0.6 КБ"; 1536
            // bytes gives "1.5 КБ".
            while (Math.Round(number / 1024) >= 1)
            {
                number = number / 1024;
                i++;
            }

            return $"{number:n1} {suffix[i]}";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CopyPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A clipboard failure is reported in a message box instead of ending the handler
                // with an exception.
                Clipboard.SetText(FilePath.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при копировании пути: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
