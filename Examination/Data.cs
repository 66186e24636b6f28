using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Examination;

// User files: UserData/Examination under the game folder, and the classes read from classes.json.
public static class Data
{
    public static string Dir => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "Examination");

    public static List<ClassDef> Classes { get; private set; } = new List<ClassDef>();

    public static void Load()
    {
        Classes = new List<ClassDef>();
        try
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, "classes.json");
            if (!File.Exists(path))
            {
                Main.Instance?.LoggerInstance.Msg("Examination: no classes.json in " + Dir + " - no classes deployed.");
                return;
            }
            var list = JsonSerializer.Deserialize<List<ClassDef>>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (list != null) Classes = list.FindAll(c => c != null);
            Main.Instance?.LoggerInstance.Msg($"Examination: read {Classes.Count} classes from classes.json.");
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: classes.json could not be read: " + ex.Message);
        }
    }
}
