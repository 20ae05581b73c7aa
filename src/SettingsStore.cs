using System.Text.Json;
namespace DatabaseForgeUltimate;
/// <summary>
/// Keeps settings.json in this program's folder under LocalApplicationData, which also holds Backups and Exports.
/// </summary>
public static class SettingsStore{public static string DataDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolderOption.DoNotVerify),"DatabaseForgeUltimate");static string FilePath=>Path.Combine(DataDirectory,"settings.json");
public static ForgeSettings Load()=>File.Exists(FilePath)?JsonSerializer.Deserialize<ForgeSettings>(File.ReadAllText(FilePath))??new ForgeSettings():new ForgeSettings();
public static void Save(ForgeSettings settings){Directory.CreateDirectory(DataDirectory);File.WriteAllText(FilePath,JsonSerializer.Serialize(settings,new JsonSerializerOptions{WriteIndented=true}));}}
