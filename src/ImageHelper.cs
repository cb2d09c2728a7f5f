using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using Ookii.Dialogs.Wpf;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Input;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace FoGa
{
    public static class ImageHelper
    {
        private static readonly ConcurrentDictionary<string, string> _thumbnailCache = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, BitmapImage> _memoryCache = new ConcurrentDictionary<string, BitmapImage>();
        private static readonly LinkedList<string> _lruList = new LinkedList<string>();
        private static readonly object _lruLock = new object();
        private static readonly int _maxMemoryCacheSize = 200; // Максимальное количество миниатюр в памяти
        private static readonly string _thumbnailDirectory;
        private static readonly ConcurrentQueue<ThumbnailRequest> _thumbnailQueue = new ConcurrentQueue<ThumbnailRequest>();
        private static readonly ConcurrentDictionary<string, bool> _processingPaths = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Single-slot gate that is never awaited anywhere in this class; generation is serialized
        /// by _processorSemaphore instead.
        /// </summary>
        private static readonly SemaphoreSlim _thumbnailSemaphore = new SemaphoreSlim(1, 1);
        private static readonly HashSet<string> _failedThumbnails = new HashSet<string>();
        /// <summary>
        /// Plain bool checked and set without a lock, so two threads calling
        /// StartThumbnailProcessor at once could both see false and start two loops.
        /// </summary>
        private static bool _processorRunning = false;
        // Номер последнего запущенного цикла; более старый цикл завершается
        private static int _processorGeneration = 0;
        private static readonly string _placeholderImagePath;
        private static readonly string _thumbnailCachePath;

        // Очередь с приоритетом для высокоприоритетных запросов
        private static readonly ConcurrentQueue<ThumbnailRequest> _priorityQueue = new ConcurrentQueue<ThumbnailRequest>();
        
        // Семафор для ограничения количества одновременных задач создания миниатюр
        private static readonly SemaphoreSlim _processorSemaphore = new SemaphoreSlim(1, 1);
        
        /// <summary>
        /// Runs once on first use of any member: creates the cache folder, writes the placeholder
        /// if absent, reloads the saved path map and starts the background loop before the first
        /// call returns.
        /// </summary>
        static ImageHelper()
        {
            _thumbnailCachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FoGa",
                "Thumbnails");
                
            // Both fields point at one folder, so thumbnails, the placeholder and
            // thumbnail_cache.dat all live together under LocalApplicationData\FoGa\Thumbnails.
            _thumbnailDirectory = _thumbnailCachePath;
            
            // Создаем директорию для миниатюр, если она не существует
            if (!Directory.Exists(_thumbnailDirectory))
            {
                Directory.CreateDirectory(_thumbnailDirectory);
            }
            
            // Создаем базовое изображение-заглушку, если его нет
            _placeholderImagePath = Path.Combine(_thumbnailDirectory, "placeholder.jpg");
            // The placeholder file is made only when missing, so an existing placeholder.jpg is
            // reused as is across runs.
            if (!File.Exists(_placeholderImagePath))
            {
                CreatePlaceholderImage(_placeholderImagePath);
            }
            
            // Загружаем кэш миниатюр при статической инициализации
            LoadThumbnailCache();
            
            // Запускаем фоновый процессор миниатюр
            StartThumbnailProcessor();
        }
        
        // Создание простого изображения-заглушки
        private static void CreatePlaceholderImage(string path)
        {
            try
            {
                // 120x120 at 96 DPI in Bgr32, 4 bytes per pixel, which gives the buffer size
                // 120*120*4 = 57600 bytes and a stride of 480.
                var bitmap = new WriteableBitmap(120, 120, 96, 96, PixelFormats.Bgr32, null);
                byte[] pixels = new byte[120 * 120 * 4];
                
                // Заполняем серым цветом
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    pixels[i] = 200;     // B
                    pixels[i + 1] = 200; // G
                    pixels[i + 2] = 200; // R
                    pixels[i + 3] = 255; // A
                }
                
                bitmap.WritePixels(new Int32Rect(0, 0, 120, 120), pixels, 120 * 4, 0);
                
                using (FileStream stream = new FileStream(path, FileMode.Create))
                {
                    var encoder = new JpegBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }
            }
            catch
            {
                // Если не получилось создать заглушку, это не критично
            }
        }

        /// <summary>
        /// Regenerates one thumbnail right away, bypassing the queue: clears the cached path and
        /// failed mark, deletes the file on disk, then builds it under _processorSemaphore. Returns
        /// the placeholder path for a missing source, for an old file that cannot be deleted, or
        /// when building fails, which also marks the source as failed.
        /// </summary>
        public static async Task<string> ForceRefreshThumbnail(string originalImagePath)
        {
            if (string.IsNullOrEmpty(originalImagePath) || !File.Exists(originalImagePath))
            {
                return _placeholderImagePath;
            }

            // Удаляем из всех списков ошибок и кэша
            _thumbnailCache.TryRemove(originalImagePath, out _);
            
            lock (_failedThumbnails)
            {
                _failedThumbnails.Remove(originalImagePath);
            }
            
            // Генерируем путь к миниатюре
            string fileName = Path.GetFileNameWithoutExtension(originalImagePath);
            string fileExt = Path.GetExtension(originalImagePath);
            string thumbnailFileName = $"{fileName}_{GetPathDigest(originalImagePath)}_thumb{fileExt}";
            string thumbnailPath = Path.Combine(_thumbnailDirectory, thumbnailFileName);
            
            // Удаляем существующую миниатюру если она есть
            if (File.Exists(thumbnailPath))
            {
                // A delete that fails leaves the old file, so the refresh counts as failed.
                try { File.Delete(thumbnailPath); }
                catch { return _placeholderImagePath; }
            }
            
            // Убираем старую миниатюру из кэша в памяти
            lock (_lruLock)
            {
                _memoryCache.TryRemove(thumbnailPath, out _);
                _lruList.Remove(thumbnailPath);
            }
            
            // Удаляем из списка обработки
            _processingPaths.TryRemove(originalImagePath, out _);
            
            // Ожидаем семафор для создания миниатюры синхронно
            await _processorSemaphore.WaitAsync();
            try
            {
                // Создаем миниатюру
                await CreateThumbnailAsync(originalImagePath, thumbnailPath);
                
                // Убедимся, что путь к миниатюре сохранен в кэше
                _thumbnailCache[originalImagePath] = thumbnailPath;
                
                // Сообщаем о готовности миниатюры
                ThumbnailReady?.Invoke(null, new ThumbnailReadyEventArgs(originalImagePath));
                return thumbnailPath;
            }
            catch (Exception)
            {
                // Добавляем в список проблемных
                lock (_failedThumbnails)
                {
                    _failedThumbnails.Add(originalImagePath);
                }
                return _placeholderImagePath;
            }
            finally
            {
                _processorSemaphore.Release();
            }
        }
        
        // Возвращает короткий hex-отпечаток полного пути, одинаковый при каждом запуске
        private static string GetPathDigest(string originalImagePath)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(originalImagePath));
            return Convert.ToHexString(hash, 0, 8);
        }

        // Метод для получения пути миниатюры без запуска фоновой обработки
        public static string GetThumbPathWithoutProcessing(string originalImagePath)
        {
            if (string.IsNullOrEmpty(originalImagePath))
            {
                return _placeholderImagePath;
            }
            
            // Генерируем путь к миниатюре
            string fileName = Path.GetFileNameWithoutExtension(originalImagePath);
            string fileExt = Path.GetExtension(originalImagePath);
            string thumbnailFileName = $"{fileName}_{GetPathDigest(originalImagePath)}_thumb{fileExt}";
            string thumbnailPath = Path.Combine(_thumbnailDirectory, thumbnailFileName);
            
            return thumbnailPath;
        }
        
        /// <summary>
        /// Never blocks on image work: returns a cached or existing thumbnail path, otherwise
        /// queues generation once and returns the placeholder path at once. Callers learn about the
        /// finished file through ThumbnailReady.
        /// </summary>
        public static string GetThumbnailPath(string originalImagePath)
        {
            if (string.IsNullOrEmpty(originalImagePath) || !File.Exists(originalImagePath))
            {
                return _placeholderImagePath;
            }
            
            // Проверяем кэш
            if (_thumbnailCache.TryGetValue(originalImagePath, out string cachedPath))
            {
                // A cached entry counts only while its file is still on disk; a stale entry is
                // dropped and the lookup falls through to the checks below.
                if (File.Exists(cachedPath))
                {
                    return cachedPath;
                }
                else
                {
                    _thumbnailCache.TryRemove(originalImagePath, out _);
                }
            }
            
            // Проверяем, есть ли исходный путь в списке "проблемных"
            bool isFailed;
            lock (_failedThumbnails)
            {
                isFailed = _failedThumbnails.Contains(originalImagePath);
            }
            
            // Failed sources get the placeholder and are not queued again until
            // ForceRefreshThumbnail or StopThumbnailProcessor clears the mark.
            if (isFailed)
            {
                // Если этот путь в списке проблемных, сразу возвращаем заглушку
                return _placeholderImagePath;
            }
            
            // Генерируем путь к миниатюре
            string fileName = Path.GetFileNameWithoutExtension(originalImagePath);
            string fileExt = Path.GetExtension(originalImagePath);
            string thumbnailFileName = $"{fileName}_{GetPathDigest(originalImagePath)}_thumb{fileExt}";
            string thumbnailPath = Path.Combine(_thumbnailDirectory, thumbnailFileName);
            
            // Если миниатюра уже существует, возвращаем ее
            if (File.Exists(thumbnailPath))
            {
                _thumbnailCache[originalImagePath] = thumbnailPath;
                return thumbnailPath;
            }
            
            // Проверяем, не обрабатывается ли уже этот файл
            if (_processingPaths.TryAdd(originalImagePath, true))
            {
                // Определяем, является ли это высокоприоритетным запросом (обложка папки)
                bool isHighPriority = Path.GetFileName(originalImagePath).StartsWith("cover_");
                
                // Добавляем в очередь на создание миниатюры
                var request = new ThumbnailRequest(originalImagePath, thumbnailPath, isHighPriority);
                
                if (isHighPriority)
                {
                    _priorityQueue.Enqueue(request);
                }
                else
                {
                    _thumbnailQueue.Enqueue(request);
                }
                
                // Restarts the loop if StopThumbnailProcessor turned it off; does nothing while it
                // is already running.
                StartThumbnailProcessor();
            }
            
            // Пока возвращаем заглушку, пока миниатюра создается
            return _placeholderImagePath;
        }

        /// <summary>
        /// Runs one loop for the whole process, handling one request at a time with the priority
        /// queue first. When both queues are empty it polls every 50 ms instead of waiting on a
        /// signal. The loop ends after _processorRunning is set to false or once a newer loop starts.
        /// </summary>
        private static void StartThumbnailProcessor()
        {
            if (_processorRunning)
            {
                return; // Процессор уже запущен
            }
            
            _processorRunning = true;
            int generation = Interlocked.Increment(ref _processorGeneration);
            
            // Запуск фонового процесса
            Task.Run(async () => 
            {
                while (_processorRunning && generation == _processorGeneration)
                {
                    ThumbnailRequest request = null;
                    bool hasRequest = false;
                    
                    // Сначала проверяем приоритетную очередь
                    if (_priorityQueue.TryDequeue(out request))
                    {
                        hasRequest = true;
                    }
                    // Если приоритетная очередь пуста, берем из обычной
                    else if (_thumbnailQueue.TryDequeue(out request))
                    {
                        hasRequest = true;
                    }
                    
                    // The loop does not take _processorSemaphore, so a ForceRefreshThumbnail call
                    // can write the same target at the same time.
                    if (hasRequest && request != null)
                    {
                        try
                        {
                            // Проверяем существует ли исходный файл
                            if (!File.Exists(request.SourcePath))
                            {
                                lock (_failedThumbnails)
                                {
                                    _failedThumbnails.Add(request.SourcePath);
                                }
                                // continue still runs the finally below, so the path leaves
                                // _processingPaths even when it is skipped.
                                continue;
                            }
                            
                            // Создаем миниатюру
                            await CreateThumbnailAsync(request.SourcePath, request.TargetPath);
                            
                            // Проверяем создалась ли миниатюра
                            if (File.Exists(request.TargetPath))
                            {
                                // Добавляем в кэш
                                _thumbnailCache[request.SourcePath] = request.TargetPath;
                                
                                // Сообщаем о готовности миниатюры
                                ThumbnailReady?.Invoke(null, new ThumbnailReadyEventArgs(request.SourcePath));
                            }
                            else
                            {
                                // Добавляем в список проблемных
                                lock (_failedThumbnails)
                                {
                                    _failedThumbnails.Add(request.SourcePath);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Добавляем в список проблемных при ошибке
                            lock (_failedThumbnails)
                            {
                                _failedThumbnails.Add(request.SourcePath);
                            }
                        }
                        finally
                        {
                            // Удаляем из списка обработки
                            _processingPaths.TryRemove(request.SourcePath, out _);
                        }
                    }
                    else
                    {
                        // Ждем, пока в очередях нет запросов
                        await Task.Delay(50);
                    }
                }
            });
        }
        
        // Асинхронный метод создания миниатюры
        private static async Task CreateThumbnailAsync(string sourcePath, string targetPath)
        {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(targetPath))
                return;
                
            // Проверяем существует ли исходный файл
            if (!File.Exists(sourcePath))
                return;
                
            try
            {
                // Создаем директорию если она не существует
                string targetDir = Path.GetDirectoryName(targetPath);
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                
                // Проверяем не существует ли уже миниатюра
                if (File.Exists(targetPath))
                    return;
                    
                // WebP goes through ImageSharp on the calling thread; other formats use the WPF
                // decoder inside Task.Run.
                if (Path.GetExtension(sourcePath).ToLowerInvariant() == ".webp")
                {
                    using (var image = SixLabors.ImageSharp.Image.Load(sourcePath))
                    {
                        int originalWidth = image.Width;
                        int originalHeight = image.Height;

                        double scale = 1.0;
                        // Worked numbers: 4000x3000 gives scale 300/4000 = 0.075, so 300x225;
                        // 1000x2000 gives 300/2000 = 0.15, so 150x300.
                        if (originalWidth > originalHeight && originalWidth > 300)
                        {
                            scale = 300.0 / originalWidth;
                        }
                        else if (originalHeight > 300)
                        {
                            scale = 300.0 / originalHeight;
                        }

                        // The cast truncates, so a very thin image can reach width or height 0.
                        int thumbnailWidth = (int)(originalWidth * scale);
                        int thumbnailHeight = (int)(originalHeight * scale);

                        image.Mutate(x => x.Resize(thumbnailWidth, thumbnailHeight, KnownResamplers.Bicubic));

                        // The output is always JPEG, even though the thumbnail file name keeps the
                        // source extension (a.webp becomes a_thumb.webp).
                        image.SaveAsJpeg(targetPath, new JpegEncoder { Quality = 95 });
                    }
                }
                else
                {
                    // Выполняем создание миниатюры в фоновом потоке для не-WebP файлов
                    await Task.Run(() => 
                    {
                        // Используем более надежный метод открытия файла с внутренним буфером
                        using (FileStream fileStream = new FileStream(
                            sourcePath, 
                            FileMode.Open, 
                            FileAccess.Read, 
                            FileShare.Read,
                            4096, /* размер буфера */
                            true /* асинхронный */))
                        {
                            BitmapDecoder decoder;
                            
                            try
                            {
                                decoder = BitmapDecoder.Create(
                                    fileStream,
                                    BitmapCreateOptions.IgnoreColorProfile,
                                    BitmapCacheOption.Default);
                            }
                            catch (Exception)
                            {
                                // The error reaches the caller, which marks only this source as failed.
                                throw; // Пропускаем только эту миниатюру в случае ошибки декодирования
                            }

                            var firstFrame = decoder.Frames[0];

                            double originalWidth = firstFrame.PixelWidth;
                            double originalHeight = firstFrame.PixelHeight;

                            // Расчет масштаба
                            double scale = 1.0;
                            if (originalWidth > originalHeight && originalWidth > 300)
                            {
                                scale = 300.0 / originalWidth;
                            }
                            else if (originalHeight > 300)
                            {
                                scale = 300.0 / originalHeight;
                            }

                            // Создаем миниатюру
                            var transformedBitmap = new TransformedBitmap(firstFrame, new ScaleTransform(scale, scale));
                            RenderOptions.SetBitmapScalingMode(transformedBitmap, BitmapScalingMode.HighQuality);
                            
                            // Сохраняем в целевой поток файла с оптимизированными настройками
                            var encoder = new JpegBitmapEncoder();
                            encoder.QualityLevel = 95; // Увеличиваем качество для лучшего качества изображения
                            encoder.Frames.Add(BitmapFrame.Create(transformedBitmap));
                            
                            // Создаем временный файл, чтобы избежать проблем с блокировками
                            string tempPath = Path.GetTempFileName();
                            
                            using (FileStream outputStream = new FileStream(
                                tempPath, 
                                FileMode.Create, 
                                FileAccess.Write))
                            {
                                encoder.Save(outputStream);
                            }
                            
                            // Перемещаем временный файл в целевую директорию
                            try
                            {
                                // File.Move without overwrite throws if another writer created the
                                // target first; the temp file is then deleted and the existing
                                // thumbnail is kept.
                                File.Move(tempPath, targetPath);
                            }
                            catch
                            {
                                // Если не удалось переместить, пробуем удалить временный файл
                                try { File.Delete(tempPath); } catch { }
                            }
                        }
                    });
                }
            }
            catch (Exception)
            {
                // Повторно выбрасываем исключение, чтобы его можно было обработать выше
                throw;
            }
        }

        /// <summary>
        /// Only queues work through GetThumbnailPath, 5 paths per batch with a 50 ms sleep between
        /// batches; it finishes before any thumbnail is made.
        /// </summary>
        public static async Task PreloadThumbnails(IEnumerable<string> imagePaths)
        {
            await Task.Run(() =>
            {
                var paths = imagePaths.ToList();
                
                // Оптимальный размер пакета для предзагрузки
                const int batchSize = 5;
                
                for (int i = 0; i < paths.Count; i += batchSize)
                {
                    var batch = paths.Skip(i).Take(batchSize);
                    
                    foreach (var path in batch)
                    {
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            // Запускаем создание миниатюр в фоновом режиме без ожидания
                            GetThumbnailPath(path);
                        }
                    }
                    
                    // Делаем паузу между пакетами, чтобы не перегрузить систему
                    Thread.Sleep(50);
                }
            });
        }
        
        public static event EventHandler<ThumbnailReadyEventArgs> ThumbnailReady;
        
        /// <summary>
        /// Stops the loop after the iteration it is in, saves the path map, and drops all pending
        /// and failed state.
        /// </summary>
        public static void StopThumbnailProcessor()
        {
            _processorRunning = false;
            
            // Сохраняем кэш на диск перед выходом
            SaveThumbnailCache();
            
            // Очищаем очереди
            while (_thumbnailQueue.TryDequeue(out _)) { }
            while (_priorityQueue.TryDequeue(out _)) { }
            // Paths still in flight stay out of _processingPaths after this, so a later
            // GetThumbnailPath call can queue them again.
            _processingPaths.Clear();
            
            // Очищаем список проблемных только при выходе
            lock (_failedThumbnails)
            {
                _failedThumbnails.Clear();
            }
        }
        
        // Метод для принудительного перезапуска генерации миниатюр
        public static void ClearThumbnailCache()
        {
            // Очищаем записи о миниатюрах и удаляем файлы миниатюр
            _thumbnailCache.Clear();
            
            try
            {
                if (Directory.Exists(_thumbnailDirectory))
                {
                    // Deletes only files matching *_thumb.*, so placeholder.jpg and
                    // thumbnail_cache.dat stay; _failedThumbnails and the memory cache are left
                    // untouched.
                    foreach (var file in Directory.GetFiles(_thumbnailDirectory, "*_thumb.*"))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                            // Продолжаем удаление других файлов, даже если один не удалился
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Не прерываем работу программы
            }
        }
        
        // Метод для принудительной загрузки миниатюр первой страницы
        public static async Task ForceLoadFirstPageThumbnails(IEnumerable<string> imagePaths)
        {
            // Waits until every listed image has a real thumbnail. Paths that get the placeholder
            // go through ForceRefreshThumbnail one at a time because of its semaphore.
            if (imagePaths == null || !imagePaths.Any())
                return;
                
            var tasks = new List<Task>();
            
            // Создаем задачи для всех путей на первой странице
            foreach (var imagePath in imagePaths)
            {
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                    continue;
                
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var thumbnailPath = GetThumbnailPath(imagePath);
                        
                        // Если миниатюра не создана, создаем ее
                        if (!File.Exists(thumbnailPath) || thumbnailPath == _placeholderImagePath)
                        {
                            await ForceRefreshThumbnail(imagePath);
                        }
                    }
                    catch (Exception)
                    {
                        // Игнорируем ошибки при создании миниатюр, чтобы не блокировать работу программы
                    }
                }));
            }
            
            // Ждем завершения всех задач
            if (tasks.Count > 0)
            {
                await Task.WhenAll(tasks);
            }
        }
        
        // Метод для сохранения кэша миниатюр на диск
        public static void SaveThumbnailCache()
        {
            try
            {
                // File layout: an Int32 count, then pairs of length-prefixed strings (source path,
                // thumbnail path) in BinaryWriter format.
                string cachePath = Path.Combine(_thumbnailCachePath, "thumbnail_cache.dat");
                
                using (var stream = new FileStream(cachePath, FileMode.Create))
                using (var writer = new BinaryWriter(stream))
                {
                    // Сохраняем количество записей
                    writer.Write(_thumbnailCache.Count);
                    
                    // Сохраняем каждую пару путей
                    foreach (var pair in _thumbnailCache)
                    {
                        writer.Write(pair.Key);    // Путь к исходному файлу
                        writer.Write(pair.Value);  // Путь к миниатюре
                    }
                }
            }
            catch (Exception)
            {
                // Продолжаем работу
            }
        }
        
        // Метод для загрузки кэша миниатюр с диска
        public static void LoadThumbnailCache()
        {
            try
            {
                string cachePath = Path.Combine(_thumbnailCachePath, "thumbnail_cache.dat");
                
                if (File.Exists(cachePath))
                {
                    // A truncated or corrupt file throws part way through; pairs read before the
                    // error are kept and the rest are skipped.
                    using (var stream = new FileStream(cachePath, FileMode.Open))
                    using (var reader = new BinaryReader(stream))
                    {
                        // Читаем количество записей
                        int count = reader.ReadInt32();
                        
                        // Читаем записи
                        for (int i = 0; i < count; i++)
                        {
                            string originalPath = reader.ReadString();
                            string thumbPath = reader.ReadString();
                            
                            // Добавляем только если файлы всё ещё существуют
                            if (File.Exists(originalPath) && File.Exists(thumbPath))
                            {
                                _thumbnailCache[originalPath] = thumbPath;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Продолжаем работу
            }
        }

        // Метод для получения изображения из памяти
        public static BitmapImage GetThumbnailBitmap(string thumbnailPath)
        {
            if (string.IsNullOrEmpty(thumbnailPath) || !File.Exists(thumbnailPath))
            {
                return null;
            }
            
            // Проверяем кэш в памяти с обновлением LRU
            if (_memoryCache.TryGetValue(thumbnailPath, out var cachedImage))
            {
                // Обновляем позицию в LRU-списке
                lock (_lruLock)
                {
                    // LinkedList.Find is a linear scan, so each hit costs up to 200 comparisons.
                    var node = _lruList.Find(thumbnailPath);
                    if (node != null)
                    {
                        _lruList.Remove(node);
                        _lruList.AddLast(thumbnailPath);
                    }
                }
                return cachedImage;
            }
            
            // Создаем миниатюру и добавляем в кэш
            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit and releases it, so later File.Delete
                // or File.Move on the thumbnail is not blocked by this bitmap.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(thumbnailPath);
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Only the width is limited to 300 px; the height scales to keep the aspect ratio.
                bitmap.DecodePixelWidth = 300; // Ограничиваем максимальный размер
                bitmap.EndInit();
                bitmap.Freeze(); // Делаем доступным для многопоточного использования
                
                // Добавляем в кэш с контролем размера
                lock (_lruLock)
                {
                    // Если кэш переполнен, удаляем старые записи
                    while (_memoryCache.Count >= _maxMemoryCacheSize && _lruList.Count > 0)
                    {
                        string oldestPath = _lruList.First.Value;
                        _lruList.RemoveFirst();
                        _memoryCache.TryRemove(oldestPath, out _);
                    }
                    
                    _memoryCache[thumbnailPath] = bitmap;
                    _lruList.AddLast(thumbnailPath);
                }
                
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        // Метод для очистки кэша в памяти (вызывать при переключении папок)
        public static void ClearMemoryCache()
        {
            lock (_lruLock)
            {
                _memoryCache.Clear();
                _lruList.Clear();
            }
        }
        
        // Метод для частичной очистки кэша (для оптимизации памяти)
        public static void TrimMemoryCache(int targetSize = -1)
        {
            if (targetSize <= 0)
            {
                targetSize = _maxMemoryCacheSize / 2; // По умолчанию сокращаем до половины
            }
            
            lock (_lruLock)
            {
                // Удаляем старые записи LRU
                while (_memoryCache.Count > targetSize && _lruList.Count > 0)
                {
                    string oldestPath = _lruList.First.Value;
                    _lruList.RemoveFirst();
                    _memoryCache.TryRemove(oldestPath, out _);
                }
            }
        }

        private class ThumbnailRequest
        {
            public string SourcePath { get; }
            public string TargetPath { get; }
            /// <summary>
            /// Set but never read; priority is decided by which queue the request was put in.
            /// </summary>
            public bool IsHighPriority { get; }

            public ThumbnailRequest(string sourcePath, string targetPath, bool isHighPriority = false)
            {
                SourcePath = sourcePath;
                TargetPath = targetPath;
                IsHighPriority = isHighPriority;
            }
        }
    }

    public class ThumbnailReadyEventArgs : EventArgs
    {
        public string ImagePath { get; }

        public ThumbnailReadyEventArgs(string imagePath)
        {
            ImagePath = imagePath;
        }
    }
}
