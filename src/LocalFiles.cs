/*
 * Keeps a most-recent-first list of local file paths in recent.txt inside a root folder, one path
 * per line, and writes any file by filling a temporary sibling and then swapping it in. PathFor
 * normalizes every path to a full local form (a drive-letter path on Windows, a rooted path where
 * the separator is '/') before Save, Record or CheckOutput use it. Recent
 * rereads the list file on each call, so instances sharing a root see each other's writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

sealed class LocalFiles
{
    internal readonly string Root;
    readonly string recentPath;

    public LocalFiles(string folder)
    {
        Root = Path.GetFullPath(folder);
        Directory.CreateDirectory(Root);
        recentPath = Path.Combine(Root, "recent.txt");
    }

    /// <summary>
    /// Uses the variable's value, made absolute, when it is not blank; otherwise it uses product
    /// under the local application data folder. Neither branch creates the folder.
    /// </summary>
    public static string DataFolder(string variable, string product)
    {
        string folder = Environment.GetEnvironmentVariable(variable);
        return !string.IsNullOrWhiteSpace(folder)
            ? Path.GetFullPath(folder)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product);
    }

    public static string PathFor(string name)
    {
        // CR and LF are refused because recent.txt stores one path per line, and such a name would
        // split into separate entries.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            throw new IOException("Choose a local file.");
        string path = Path.GetFullPath(name);
        // Where the separator is '/', a rooted path passes. On Windows only drive-letter paths
        // pass: a UNC path such as \\server\share\f fails the path[1] check, and any colon after
        // the drive letter is rejected.
        if (Path.DirectorySeparatorChar == '/' ? path[0] != '/'
            : path.Length < 3 || path[1] != ':' || path[2] != '\\' || path.IndexOf(':', 2) >= 0)
            throw new IOException("Choose a file on a drive attached to this computer.");
        return path;
    }

    public void CheckOutput(string name)
    {
        // The appended separator stops a sibling from matching: with Root C:\data\app, the path
        // C:\data\app2\x.txt is allowed. The comparison ignores case.
        char separator = Path.DirectorySeparatorChar;
        if (PathFor(name).StartsWith(Root.TrimEnd(separator) + separator, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Save outside the app’s recovery folder to protect your work.");
    }

    public static void Save(string filename, Action<Stream> write)
    {
        string path = PathFor(filename);
        // The temporary file sits in the target's own directory, so the later replace or move
        // stays on one volume. CreateNew never overwrites an existing file.
        string temporary = Path.Combine(Path.GetDirectoryName(path), "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(true);
            }
            // Replace swaps the finished file over the target without keeping a backup; a new
            // target is simply renamed into place.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally
        {
            // After a successful swap the temporary name is gone, so this only removes leftovers
            // from a failed write and leaves the original untouched.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static void WriteLines(string path, IEnumerable<string> lines)
    {
        Save(path, stream =>
        {
            // The writer uses UTF-8 without a byte order mark and throws on unencodable text.
            // leaveOpen lets disposing the writer flush its buffer while Save still holds the
            // stream for Flush(true).
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false, true), 4096, true))
                foreach (string line in lines) writer.WriteLine(line);
        });
    }

    public List<string> Recent()
    {
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> files = new List<string>();
        if (File.Exists(recentPath))
            foreach (string saved in File.ReadLines(recentPath, new UTF8Encoding(false, true)))
            {
                string path;
                try { path = PathFor(saved); } catch (Exception) { continue; }
                // A line is kept only if it is already in normalized form and is not a
                // case-insensitive repeat, so the first occurrence keeps its place. Existence on
                // disk is not checked.
                if (path.Equals(saved, StringComparison.OrdinalIgnoreCase) && seen.Add(path)) files.Add(path);
            }
        return files;
    }

    public void Record(string name)
    {
        string path = PathFor(name);
        if (!File.Exists(path)) throw new FileNotFoundException("The file is missing.", path);
        // This moves the path to the front: with the list b, a, recording a gives a, b. No length
        // cap is applied.
        List<string> files = Recent();
        files.RemoveAll(saved => saved.Equals(path, StringComparison.OrdinalIgnoreCase));
        files.Insert(0, path);
        WriteLines(recentPath, files);
    }

    public void Clear()
    {
        // This writes an empty list through the same atomic save rather than deleting the file.
        WriteLines(recentPath, new string[0]);
    }

    public static void Assert(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    public static void Test(string root)
    {
        LocalFiles storage = new LocalFiles(Path.Combine(root, "history"));
        string survivor = Path.Combine(root, "sample & 0.txt");
        for (int i = 0; i < 55; i++)
        {
            string file = Path.Combine(root, "sample & " + i + ".txt");
            File.WriteAllText(file, "keep");
            storage.Record(file);
        }
        // Re-recording the first file moves it to the front without adding an entry.
        storage.Record(survivor);
        LocalFiles reopened = new LocalFiles(storage.Root);
        Assert(reopened.Recent().Count == 55 && reopened.Recent()[0] == survivor, "history order");
        File.Delete(Path.Combine(root, "sample & 1.txt"));
        Assert(reopened.Recent().Count == 55, "missing entry removed");
        reopened.Clear();
        Assert(storage.Recent().Count == 0 && File.ReadAllText(survivor) == "keep", "clearing recent files");
        // The writer fails after one byte, and the assertion below expects the original to be
        // unchanged because only the temporary file was written.
        try { Save(survivor, stream => { stream.WriteByte(1); throw new IOException("test"); }); }
        catch (IOException) { }
        Assert(File.ReadAllText(survivor) == "keep", "failed save truncated original");
        bool blocked = false;
        try { storage.CheckOutput(storage.recentPath); }
        catch (IOException) { blocked = true; }
        Assert(blocked, "internal path protection");
    }
}
