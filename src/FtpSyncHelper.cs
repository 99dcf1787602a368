/*
 * Mirrors the files of one device's FTP root into a local folder and shows per-device progress in
 * the "Progress" cell of the grid row whose "IPAdresse" cell matches the IP. SyncWithFtpAsync
 * first lists the remote directory through an anonymous LIST request, then downloads, one at a
 * time, each file whose name is not yet present locally. Each download streams into a ".tmp" file
 * that is renamed only after the whole stream has been read. Failures surface in the grid as
 * "restart" for WebException and as a pink "Fehler" otherwise. SetProgress marshals every cell
 * update onto the grid's UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

public static class FtpSyncHelper
{
    
    public static async Task SyncWithFtpAsync(string ip, string localDir, DataGridView grid, RichTextBox sysLogBox)
    {
        String message = "";
        String filename = "";
        message = "Start SyncFTP (" + ip + ")";
        Console.WriteLine(message);

        try
        {
            string ftpBase = $"ftp://{ip}/";
            message = "Start ftp list: " + ip;
            Console.WriteLine(message);
            // The listing runs before the local folder is created, so a failed listing leaves no
            // new folder behind.
            string[] ftpFiles = await ListFtpFilesAsync(ftpBase);
            message = $"... done ({ip}: {ftpFiles.Count()})";
            Console.WriteLine(message);
            
            // Lokales Zielverzeichnis erstellen, falls nicht vorhanden
            Directory.CreateDirectory(localDir);

            foreach (string ftpFile in ftpFiles)
            {
                string fileName = Path.GetFileName(ftpFile);
                filename = fileName;
                
                string localPath = Path.Combine(localDir, fileName);

                // Presence alone decides: a name already in localDir is never downloaded again,
                // even if the remote file changed.
                if (File.Exists(localPath))
                    continue;

                message = "Start download: " + ip + ": " + fileName;
                Console.WriteLine(message);
                // Downloads are awaited one after another, so only one transfer per device runs at
                // a time.
                await DownloadFileAsync(ftpBase + fileName, localPath, ip, grid);
                message = "... done " + ip;
                Console.WriteLine(message);
            }

            // The row returns to "idle" only after every listed file has been handled.
            FtpSyncHelper.SetProgress(grid, ip, "idle", Color.White);
        }
        catch (WebException wex)
        {
            message = $"... uups, FTP Error";
            Console.WriteLine(message);
            // These handlers mostly see failures from listing or creating localDir, because
            // DownloadFileAsync catches errors inside its own try block.
            FtpSyncHelper.SetProgress(grid, ip, "restart", Color.White);
        }
        catch (Exception ex)
        {
            message = $"[FTP {ip}: {filename}] Fehler: {ex.Message}";
            Console.WriteLine(message);

            // Invoke is needed because, after an await, this code may run off the UI thread that
            // owns the text box.
            if (sysLogBox.InvokeRequired)
            {
                sysLogBox.Invoke(new Action(() =>
                {
                    sysLogBox.AppendText(message + Environment.NewLine);
                }));
            }
            else
            {
                sysLogBox.AppendText(message + Environment.NewLine);
            }
            FtpSyncHelper.SetProgress(grid, ip, "Fehler", Color.LightPink);
        }

        message = "End SyncFTP (" + ip + ")";
        Console.WriteLine(message);
    }

    private static async Task<string[]> ListFtpFilesAsync(string ftpPath)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpPath);
        request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
        request.Credentials = new NetworkCredential("anonymous", "anonymous");

        List<string> fileNames = new List<string>();
        FtpWebResponse response = null;
        StreamReader reader = null;

        try
        {
            WebResponse rawResponse = await request.GetResponseAsync();
            response = (FtpWebResponse)rawResponse;

            using (reader = new StreamReader(response.GetResponseStream()))
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    // Limiting the split to 9 fields keeps a file name containing spaces in the
                    // last field; lines with fewer fields are ignored, and entries whose
                    // permission field starts with "d" are directories and are skipped.
                    var parts = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);

                    if (parts.Length >= 9 && !parts[0].StartsWith("d"))
                    {
                        // Because the split yields at most 9 parts, this join returns the ninth
                        // field with its spaces intact.
                        string fileName = string.Join(" ", parts, 8, parts.Length - 8);
                        fileNames.Add(fileName);
                    }
                }
            }
        }
        finally
        {
            reader?.Dispose();
            response?.Dispose();
        }

        return fileNames.ToArray();
    }
    
    private static async Task DownloadFileAsync(string ftpUrl, string localPath, string ip, DataGridView grid)
    {
        int rowIndex = FindRowIndexByIp(ip, grid);
        // If no grid row matches the IP, the file is not downloaded at all in this run.
        if (rowIndex < 0) return;
        
        var cell = grid.Rows[rowIndex].Cells["Progress"];
        // Writing to a side file means an interrupted transfer never leaves a partial file under
        // the final name, which the existence check in SyncWithFtpAsync would otherwise skip
        // forever.
        string tempPath = localPath + ".tmp";
        
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUrl);
        request.Method = WebRequestMethods.Ftp.DownloadFile;
        request.Credentials = new NetworkCredential("anonymous", "anonymous");

        FtpWebResponse response = null;
        Stream ftpStream = null;
        FileStream tempFile = null;

        try
        {
            WebResponse rawResponse = await request.GetResponseAsync();
            response = (FtpWebResponse)rawResponse;
            ftpStream = response.GetResponseStream();
            // FileMode.Create truncates any ".tmp" left over from an earlier attempt.
            tempFile = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);

            byte[] buffer = new byte[8192];
            int bytesRead;
            long totalBytes = 0;

            FtpSyncHelper.SetProgress(grid, ip, $"0 kB", Color.LightYellow);

            while ((bytesRead = await ftpStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await tempFile.WriteAsync(buffer, 0, bytesRead);
                totalBytes += bytesRead;
                // Progress is shown in whole kilobytes using integer division, so 1500 bytes shows
                // as "1 kB".
                FtpSyncHelper.SetProgress(grid, ip, $"{totalBytes / 1024} kB", Color.LightYellow);
                Application.DoEvents();
            }

            FtpSyncHelper.SetProgress(grid, ip, "idle", Color.White);
            // Both streams are closed before the rename so the temporary file is no longer held
            // open when it is moved.
            tempFile.Close();
            ftpStream.Close();

            // The existing target is deleted first because File.Move fails when the destination
            // already exists.
            if (File.Exists(localPath)) File.Delete(localPath);
            File.Move(tempPath, localPath);
        }
        catch (WebException wex)
        {
            // Temporäre Datei löschen bei Fehler
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch (Exception ex) { Console.WriteLine("Konnte beschädigte Datei nicht löschen: " + ex.Message); }
            }
            // Any file under the final name is also removed, so the next sync sees the name as
            // missing and downloads it again.
            if (File.Exists(localPath))
            {
                try { File.Delete(localPath); }
                catch (Exception ex) { Console.WriteLine("Konnte beschädigte Datei nicht löschen: " + ex.Message); }
            }
            Console.WriteLine($"... uups, FTP Error");
            FtpSyncHelper.SetProgress(grid, ip, "restart", Color.White);
        }
        catch (Exception ex)
        {
            // Temporäre Datei löschen bei Fehler
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch (Exception ex2) { Console.WriteLine("Konnte beschädigte Datei nicht löschen: " + ex2.Message); }
            }
            if (File.Exists(localPath))
            {
                try { File.Delete(localPath); }
                catch (Exception ex2) { Console.WriteLine("Konnte beschädigte Datei nicht löschen: " + ex2.Message); }
            }
            FtpSyncHelper.SetProgress(grid, ip, "Fehler", Color.LightPink);
        }
        finally
        {
            tempFile?.Dispose();
            ftpStream?.Dispose();
            response?.Dispose();
        }
    }

    public static void SetProgress(DataGridView grid, string ip, string text, Color color)
    {
        // When called from a worker thread, this re-enters itself on the UI thread via the
        // blocking Invoke and returns.
        if (grid.InvokeRequired)
        {
            grid.Invoke((Action)(() => SetProgress(grid, ip, text, color)));
            return;
        }

        int rowIndex = FindRowIndexByIp(ip, grid);
        // Updates for an IP with no grid row are silently ignored.
        if (rowIndex < 0) return;

        var cell = grid.Rows[rowIndex].Cells["Progress"];
        cell.Value = text;
        cell.Style.BackColor = color;
    }

    /// <summary>
    /// Performs a linear scan comparing the cell's text with the IP exactly; it returns the first
    /// matching row index, or -1 when no row matches.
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
