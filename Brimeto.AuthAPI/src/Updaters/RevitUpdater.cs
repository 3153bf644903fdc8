/*
 * After an install, adds the project templates (*.rte) that
 * the bundle ships in its RevitTemplates folder to the template list of every Revit version of the
 * user. Revit keeps that list in %APPDATA%\Autodesk\Revit\Autodesk Revit <year>\Revit.ini, in the
 * DefaultTemplate line of its [Directories...] section ("Name=path, Name=path"); a template whose
 * path is already listed is left alone. Without the folder or Revit nothing is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Brimeto.AuthAPI
{
    public static class RevitUpdater
    {
        public static void RegisterRevitTemplatesFromDir(string templatesDir)
        {
            if (!Directory.Exists(templatesDir)) return;
            var templates = Directory.GetFiles(templatesDir, "*.rte", SearchOption.AllDirectories);
            if (templates.Length == 0) return;

            var revitDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit");
            if (!Directory.Exists(revitDir)) return;

            foreach (var ini in Directory.GetDirectories(revitDir, "Autodesk Revit *")
                                         .Select(d => Path.Combine(d, "Revit.ini"))
                                         .Where(File.Exists))
            {
                RegisterTemplates(ini, templates);
            }
        }

        private static void RegisterTemplates(string iniPath, IEnumerable<string> templates)
        {
            Encoding encoding;
            List<string> lines;
            using (var reader = new StreamReader(iniPath, Encoding.Unicode, true))
            {
                lines = new List<string>();
                string line;
                while ((line = reader.ReadLine()) != null) lines.Add(line);
                encoding = reader.CurrentEncoding;
            }

            int sectionLine = lines.FindIndex(l => l.Trim().StartsWith("[Directories", StringComparison.OrdinalIgnoreCase));
            if (sectionLine < 0) return;
            int templateLine = -1;
            for (int i = sectionLine + 1; i < lines.Count && !lines[i].Trim().StartsWith("["); i++)
            {
                if (lines[i].StartsWith("DefaultTemplate=", StringComparison.OrdinalIgnoreCase)) { templateLine = i; break; }
            }

            string entries = templateLine < 0 ? "" : lines[templateLine].Substring("DefaultTemplate=".Length);
            var added = templates.Where(t => entries.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0)
                                 .Select(t => $"{Path.GetFileNameWithoutExtension(t)}={t}")
                                 .ToList();
            if (added.Count == 0) return;

            string value = "DefaultTemplate=" + string.Join(", ", new[] { entries }.Where(e => !string.IsNullOrWhiteSpace(e)).Concat(added));
            if (templateLine < 0) lines.Insert(sectionLine + 1, value);
            else lines[templateLine] = value;

            File.WriteAllLines(iniPath, lines, encoding);
        }
    }
}
