/*
 * Copies each file listed in a device's FTP root into a local folder unless the name already
 * exists there, and reports the device's state in the grid row whose IPAdresse cell equals the IP.
 * SyncWithFtpAsync lists the directory, then awaits DownloadFileAsync for each missing file in
 * turn. Each download lands in a ".tmp" sibling and gets its final name only after the stream
 * ends. Both methods report through SetProgress into the Progress cell: a kB count while loading,
 * then "idle", "restart" after an FTP error, or "Fehler" on pink otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Drawing;
using System.IO.Ports;
using System.Runtime.Remoting.Channels;

public static class FtpSyncHelper
{

    /// <summary>
    /// Never rethrows. A WebException ends the run with the row at "restart"; any other exception
    /// goes to sysLogBox, through Invoke when called off its thread, and leaves the row at
    /// "Fehler".
    /// </summary>
    public static async Task SyncWithFtpAsync(string ip, string localDir, DataGridView grid, RichTextBox sysLogBox)
    {
        string message = "";
        // Declared outside the try so the error message can name the file in progress; it stays
        // empty if the failure came before the first file.
        string fileName = "";

        message = "Start SyncFTP (" + ip + ")";
        Console.WriteLine(message);

        try 
        {
            string ftpBase = "ftp://" + ip + "/";

            message = "Start ftp list: " + ip;
            Console.WriteLine(message);

            string[] files = await ListFtpFilesAsync(ftpBase);

            message = $"... done ({ip}: {files.Count()})";
            Console.WriteLine(message);

            Directory.CreateDirectory(localDir);

            foreach (string file in files)
            {
                fileName = Path.GetFileName(file);
                string localPath = Path.Combine(localDir, fileName);
                // Existence of the name is the only test, so a file already present is never
                // fetched again, whatever its size.
                if (File.Exists(localPath)) continue;

                message = "Start download: " + ip + ": " + fileName;
                Console.WriteLine(message);

                // Transfer failures are handled inside DownloadFileAsync, so the loop goes on with
                // the next file, and the status set there is replaced by "idle" after the loop.
                await DownloadFileAsync(ftpBase + fileName, localPath, ip, grid);
                message = "... done " + ip;
                Console.WriteLine(message);
            }

            SetProgress(grid, ip, "idle", Color.White);
        } 
        catch (WebException)
        {
            message = "... uups, FTP Error";
            Console.WriteLine(message);

            SetProgress(grid, ip, "restart", Color.White);
        }   
        catch (Exception ex)
        {
            message = "[FTP " + ip + ": " + fileName + "] Fehler: " + ex.Message;        
            Console.WriteLine(message);

            if (sysLogBox.InvokeRequired)
            {
                sysLogBox.Invoke((Action)(() =>
                {
                    sysLogBox.AppendText(message + Environment.NewLine);
                }));
            }
            else
            {
                sysLogBox.AppendText(message + Environment.NewLine);
            }

            SetProgress(grid, ip, "Fehler", Color.LightPink);
        }

        message = "End SyncFTP (" + ip + ")";        
        Console.WriteLine(message);
    }

  /// <summary>
  /// Parses a detailed (LIST) listing. A Unix-style line has permissions, links, owner, group, size
  /// and three date fields before the name, so everything from the ninth space-separated field on
  /// is kept whole as the name, runs of spaces included. Shorter lines, such as a "total" summary,
  /// and directory entries are skipped.
  /// </summary>
  private static async Task<string[]> ListFtpFilesAsync(string ftpPath)
    {
        var request = (FtpWebRequest)WebRequest.Create(ftpPath);
        request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
        request.Credentials = new NetworkCredential("anonymous", "anonymous");

        var fileNames = new List<string>();

        FtpWebResponse response = null;
        StreamReader reader = null;

        try
        {
            var response1 = await request.GetResponseAsync();
            response = (FtpWebResponse)response1;
            reader = new StreamReader(response.GetResponseStream());

            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                var parts = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 9 && !parts[0].StartsWith("d"))
                {
                    string fileName = string.Join(" ", parts, 8, parts.Length - 8);
                    fileNames.Add(fileName);
                }
            }
        }
        finally
        {
            reader?.Dispose();           // robustere Freigabe
            response?.Dispose();         // Response sauber freigeben
        }

        return fileNames.ToArray();
    }


    /// <summary>
    /// Returns without contacting the device when no row has this IP. Data is copied in 8 KB chunks
    /// into the .tmp file, which replaces localPath only after the last read, so localPath never
    /// holds a partial download. On failure both files are deleted and the row is set to "restart"
    /// or "Fehler".
    /// </summary>
    private static async Task DownloadFileAsync(string ftpUrl, string localPath, string ip, DataGridView grid)
    {
        int rowIndex = FindRowIndexByIp(ip, grid);
        if (rowIndex < 0) return;
        var progressCell = grid.Rows[rowIndex].Cells["Progress"];

        string tempPath = localPath + ".tmp";

        var request = (FtpWebRequest)WebRequest.Create(ftpUrl);
        request.Method = WebRequestMethods.Ftp.DownloadFile;
        request.Credentials = new NetworkCredential("anonymous", "anonymous");

        FtpWebResponse response = null;
        Stream ftpStream = null;
        FileStream tempFile = null;

        try
        {
            var response1 = await request.GetResponseAsync();
            response = (FtpWebResponse)response1;
            ftpStream = response.GetResponseStream();
            tempFile = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);

            byte[] buffer = new byte[8192];
            long totalBytes = 0;

            SetProgress(grid, ip, "0 kB", Color.LightYellow);

            int readNow;
            while ((readNow = await ftpStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await tempFile.WriteAsync(buffer, 0, readNow);
                totalBytes += readNow;
                // Integer division shows whole kilobytes: 1000 bytes read gives "0 kB", and three
                // full chunks (24576 bytes) give "24 kB".
                SetProgress(grid, ip, $"{totalBytes / 1024} kB", Color.LightYellow);
            }

            SetProgress(grid, ip, "idle", Color.White);

            // Closed before the rename because the FileShare.None handle would make File.Move
            // fail; the Dispose calls in finally then have nothing left to release.
            tempFile.Close();
            ftpStream.Close();

            // Datei erst jetzt endgültig speichern
            if (File.Exists(localPath))
                File.Delete(localPath);

            File.Move(tempPath, localPath);
        }
        catch (WebException)
        {
            tempFile?.Dispose();

            // Aufräumen: falls tempfile bereits angelegt wurde, etwa wegen eines Fehlers beim Download, löschen
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } 
                catch (Exception ex) { Console.WriteLine("Konnte beschädigte Datei nicht löschen: " + ex.Message); }
            }   

            // Falls die lokale Datei bereits existiert, löschen
            if (File.Exists(localPath)) 
            {
                try { File.Delete(localPath); } 
                catch (Exception ex) { Console.WriteLine("Konnte beschädigte Datei nicht löschen: " + ex.Message); }
            }

            Console.WriteLine("... uups, FTP Error");

            SetProgress(grid, ip, "restart", Color.White);
        }
        catch (Exception) 
        {
            tempFile?.Dispose();

            // Aufräumen: falls tempfile bereits angelegt wurde, etwa wegen eines Fehlers beim Download, löschen
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } 
                catch (Exception ex) { Console.WriteLine("Konnte beschädigte Datei nicht löschen: " + ex.Message); }
            }   

            // Falls die lokale Datei bereits existiert, löschen
            if (File.Exists(localPath)) 
            {
                try { File.Delete(localPath); } 
                catch (Exception ex) { Console.WriteLine("Konnte beschädigte Datei nicht löschen: " + ex.Message); }
            }

            SetProgress(grid, ip, "Fehler", Color.LightPink);
        }
        finally
        {
            tempFile?.Dispose();         // Datei unter allen Umständen freigeben
            ftpStream?.Dispose();        // Stream unter allen Umständen freigeben
            response?.Dispose();         // Response sauber freigeben
        }
    }

    /// <summary>
    /// Writes text and background colour to the cell on the grid's thread, through Invoke when
    /// called off it. It does nothing when no row matches.
    /// </summary>
    public static void SetProgress(DataGridView grid, string ip, string text, Color color)
    {
        if (grid.InvokeRequired)
        {
            grid.Invoke((Action)(() => SetProgress(grid, ip, text, color)));
            return;
        }

        int rowIndex = FindRowIndexByIp(ip, grid);
        if (rowIndex < 0) return;

        var cell = grid.Rows[rowIndex].Cells["Progress"];
        cell.Value = text;            
        cell.Style.BackColor = color; 
    }

    /// <summary>
    /// Exact text comparison where the first match wins: with duplicate IPs only the topmost row is
    /// updated, and a row with an empty cell never matches a non-null ip.
    /// </summary>
    private static int FindRowIndexByIp(string ip, DataGridView grid)
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.Cells["IPAdresse"].Value?.ToString() == ip)
                return row.Index;
        }
        return -1;
    }
}
