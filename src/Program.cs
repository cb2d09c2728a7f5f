/*
 * Decides at startup whether the app opens as a plain main window or straight into a photo viewer,
 * depending on the command-line arguments. Arguments are filtered down to existing files with a
 * known image extension, and the result is kept in static properties. If any remain, the viewer is
 * built from them and startup returns early, so neither base.OnStartup nor MainWindow runs.
 * Closing that viewer, or any error while opening it, shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using FoGa;

namespace FoGa
{
    public partial class App : Application
    {
        public static string[] StartupImagePaths { get; private set; } = Array.Empty<string>();
        public static bool IsOpenedFromFileAssociation { get; private set; } = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                var supportedExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".webp" };
                // The extension check lowercases first, so "PHOTO.JPG" passes, and files that do
                // not exist are dropped before it.
                StartupImagePaths = e.Args
                    .Where(arg => File.Exists(arg))
                    .Where(arg => supportedExtensions.Contains(Path.GetExtension(arg).ToLowerInvariant()))
                    .ToArray();

                if (StartupImagePaths.Length > 0)
                {
                    IsOpenedFromFileAssociation = true;
                    OpenPhotoViewerDirectly();
                    return;
                }
            }

            base.OnStartup(e);

            if (!IsOpenedFromFileAssociation)
            {
                new MainWindow().Show();
            }
        }

        private void OpenPhotoViewerDirectly()
        {
            try
            {
                List<string> allImages;
                int startIndex = 0;

                // One file argument expands to its whole folder so the viewer can page through
                // neighbours; several arguments are shown exactly as given, in argument order.
                if (StartupImagePaths.Length == 1)
                {
                    var singleImagePath = StartupImagePaths[0];
                    allImages = new List<string> { singleImagePath };

                    try
                    {
                        var directory = Path.GetDirectoryName(singleImagePath);
                        // A bare relative name such as "b.png" yields an empty directory, so the
                        // list stays at that single image.
                        if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                        {
                            var supportedExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".webp" };
                            var directoryImages = Directory.GetFiles(directory)
                                .Where(file => supportedExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                                .OrderBy(file => file)
                                .ToList();

                            // The folder list replaces the single-image list only when it holds
                            // more than one image; failures while reading the folder leave the
                            // single-image list in place.
                            if (directoryImages.Count > 1)
                            {
                                allImages = directoryImages;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The lookup is an exact string match against the paths returned by the folder
                    // listing, so a path written differently falls back to index 0.
                    startIndex = allImages.IndexOf(singleImagePath);
                    if (startIndex == -1) startIndex = 0;
                }
                else
                {
                    allImages = StartupImagePaths.ToList();
                    startIndex = 0;
                }

                var photoViewerWindow = new PhotoViewerWindow(allImages, startIndex);
                // The viewer is the only window in this path, so closing it ends the process.
                photoViewerWindow.Closed += (s, e) => Shutdown();
                photoViewerWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при открытии изображения: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
}
