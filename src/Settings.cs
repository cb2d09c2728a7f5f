using System.Xml.Serialization;
using System.IO;

namespace FoGa;

public class Settings
{
    private static readonly string SettingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FoGa",
        "settings.xml"
    );

    private static Settings? _instance;
    public static Settings Instance 
    { 
        get 
        {
            if (_instance == null)
            {
                _instance = Load();
            }
            return _instance;
        }
    }

    public string AlbumStoragePath { get; set; }

    /// <summary>
    /// XmlSerializer calls this parameterless constructor before reading, so a file without an
    /// AlbumStoragePath element keeps this default.
    /// </summary>
    public Settings()
    {
        // Default to My Pictures/FoGa Albums
        AlbumStoragePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "FoGa Albums"
        );
    }

    public static Settings Load()
    {
        try
        {
            var directory = Path.GetDirectoryName(SettingsFilePath);
            // Save never creates the folder, so it relies on Load having created it first through
            // Instance.
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // When the file is missing, defaults are returned and nothing is written until Save.
            if (File.Exists(SettingsFilePath))
            {
                var serializer = new XmlSerializer(typeof(Settings));
                using (var stream = new FileStream(SettingsFilePath, FileMode.Open))
                {
                    return (Settings)serializer.Deserialize(stream)!;
                }
            }
        }
        catch (Exception)
        {
            // If loading fails, return default settings
        }

        return new Settings();
    }

    public void Save()
    {
        try
        {
            var serializer = new XmlSerializer(typeof(Settings));
            // FileMode.Create truncates an existing file, so the new XML replaces the old one
            // completely. Any failure is passed on to the caller.
            using (var stream = new FileStream(SettingsFilePath, FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }
        catch (Exception)
        {
            // Let the caller report that the settings were not saved
            throw;
        }
    }
}
