/*
 * Updates an INI file by splicing key=value lines into one section. FindSectionStart locates the
 * header, and one is appended if it is absent. FindSectionEnd marks where the body stops, and
 * BuildKeyIndex maps existing keys to positions in the body. Matched lines are then replaced, the
 * rest appended, and the whole file rewritten, while other lines keep their text and order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiveZo.BLL.Settings;

/// <summary>Updates key=value pairs in a section, adding the section if missing (preserves other INI lines).</summary>
public static class PosIniWriter
{
    public static void WriteSectionValues(string iniFilePath, IReadOnlyDictionary<string, string> values)
    {
        WriteNamedSectionValues(iniFilePath, "SMPPOS", values);
    }

    public static void WriteNamedSectionValues(
        string iniFilePath,
        string sectionName,
        IReadOnlyDictionary<string, string> values)
    {
        // An empty dictionary returns before any read or write, so no file is created.
        if (values.Count == 0)
            return;

        List<string> lines = System.IO.File.Exists(iniFilePath)
            ? System.IO.File.ReadAllLines(iniFilePath).ToList()
            : new List<string>();

        int sectionStart = FindSectionStart(lines, sectionName);
        if (sectionStart < 0)
        {
            // Adds a blank separator line only when the file ends with a non-empty line.
            if (lines.Count > 0 && lines[lines.Count - 1].Length > 0)
                lines.Add("");

            lines.Add("[" + sectionName + "]");
            sectionStart = lines.Count - 1;
        }

        int sectionEnd = FindSectionEnd(lines, sectionStart);
        var sectionLines = lines
            .Skip(sectionStart + 1)
            .Take(sectionEnd - sectionStart - 1)
            .ToList();

        Dictionary<string, int> keyIndex = BuildKeyIndex(sectionLines);

        // Matching ignores case and replaces the whole line, so the original spacing around '=' is
        // lost. Unmatched keys are appended at the end of the body, before the next header.
        foreach ((string key, string value) in values)
        {
            if (keyIndex.TryGetValue(key, out int index))
                sectionLines[index] = key + "=" + value;
            else
                sectionLines.Add(key + "=" + value);
        }

        lines.RemoveRange(sectionStart + 1, sectionEnd - sectionStart - 1);
        lines.InsertRange(sectionStart + 1, sectionLines);

        System.IO.File.WriteAllLines(iniFilePath, lines);
    }

    private static int FindSectionStart(List<string> lines, string sectionName)
    {
        string target = "[" + sectionName + "]";
        for (int i = 0; i < lines.Count; i++)
        {
            if (string.Equals(lines[i].Trim(), target, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    private static int FindSectionEnd(List<string> lines, int sectionStart)
    {
        for (int i = sectionStart + 1; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                return i;
        }

        return lines.Count;
    }

    private static Dictionary<string, int> BuildKeyIndex(List<string> sectionLines)
    {
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < sectionLines.Count; i++)
        {
            string trimmed = sectionLines[i].Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith(';') || trimmed.StartsWith('#'))
                continue;
            int equals = trimmed.IndexOf('=');
            if (equals <= 0)
                continue;
            // Keys are trimmed, and a later duplicate overwrites an earlier entry, so only the
            // last occurrence of a key gets updated.
            index[trimmed[..equals].Trim()] = i;
        }

        return index;
    }
}
