/*
 * Builds the paths the gateway uses from the user's Documents, AppData, common AppData and Program
 * Files folders, and wraps Windows Script Host shortcuts and shell file operations. Shortcut reads
 * and writes go through one shared WshShell object, and shellFileAccessLock serializes each use of
 * it. ResolveFilePath and GetShortcutTargetFile turn a .lnk into its target, and
 * CreateShortcutsInFolder links text files. DeleteShortcutOrRecycleFile removes a shortcut
 * outright but sends any other file to the Recycle Bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

using IWshRuntimeLibrary;
using Microsoft.VisualBasic.FileIO;

namespace KeyWordsGateway
{
    class FileUtils
    {
#region Constants //{

        public const string kAppName = "KeywordsGateway";
        public const string kPelrovexFolderName = @"DorraTra";
        public const string kTextFileExt = @".txt";
        public const string kShortcutExt = @".lnk";
        public const string kTextFileShortcutExt = @".txt.lnk";
        public const string kFolderSeperator = @"\";
        public const string kAnonymousFilePrefix = "File ";
        /// <summary>
        /// Regular expression character class that matches any one of the characters \ / : * ? "
        /// &lt; &gt; |, which Windows forbids in file names.
        /// </summary>
        public const string kBadFileChars = @"[\\/:\*\?""<>\|]";

#endregion //} Constants

#region Static Variables //{

        /// <summary>
        /// One shell object serves the whole process, and callers must hold shellFileAccessLock
        /// around every use of it.
        /// </summary>
        public static WshShell wshShell = new WshShell();
        public static readonly object shellFileAccessLock = new object();

        public static char kDirSeparator = Path.DirectorySeparatorChar;

#endregion //} Static Variables

#region Public Methods //{

        public static DirectoryInfo GetDefaultDataFolder()
        {
            return new DirectoryInfo(GetDefaultDataFolderPath());
        }

        public static string GetDefaultDataFolderPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + kDirSeparator + kAppName;
        }

        public static string GetDorraTraProgramFilesPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + kDirSeparator + kPelrovexFolderName;
        }

        public static string GetDorraTraProgramFilesX86Path()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + kDirSeparator + kPelrovexFolderName;
        }

        public static string GetWriteOnsFolderPath()
        {
            // The 64-bit Program Files location is tried first. If that folder is missing, the
            // ProgramFilesX86 path is returned without checking that it exists, so callers can get
            // a folder that is not there.
            string writeOnsFolder = GetDorraTraProgramFilesPath() + kDirSeparator + "Write On Text Files";
            if (!Directory.Exists(writeOnsFolder))
            {
                writeOnsFolder = GetDorraTraProgramFilesX86Path() + kDirSeparator + "Write On Text Files";
            }
            return writeOnsFolder;
        }

        public static string GetSampleLinkedFilesFolderPath()
        {
            // Same lookup order as GetWriteOnsFolderPath, with the same unchecked fallback.
            string linkedFilesFolder = GetDorraTraProgramFilesPath() + kDirSeparator + "Sample Linked Files";
            if (!Directory.Exists(linkedFilesFolder))
            {
                linkedFilesFolder = GetDorraTraProgramFilesX86Path() + kDirSeparator + "Sample Linked Files";
            }
            return linkedFilesFolder;
        }

        public static string GetDorraTraCommonAppDataPath()
        {
            return GetCommonAppDataFolder() + kFolderSeperator + kPelrovexFolderName;
        }

        public static string GetDorraTraAppDataPath()
        {
            return GetAppDataFolder() + kFolderSeperator + kPelrovexFolderName;
        }

        public static string GetAppDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static string GetCommonAppDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        public static string GetProductApplicationDataFolder()
        {
            // Result is the roaming AppData folder joined with kAppName by a backslash, for
            // example ...\AppData\Roaming\KeywordsGateway.
            return GetAppDataFolder() + kFolderSeperator + kAppName;
        }

        /// <summary>
        /// Returns the path of an existing file and follows a .lnk shortcut, in any case, to its
        /// target. Returns empty if the file or the target is missing.
        /// </summary>
        public static string ResolveFilePath(string filePath)
        {
            string resolvedFilePath = filePath;
            if (File.Exists(resolvedFilePath))
            {
                // The extension test uses the path as given. Only one level of shortcut is
                // followed, so a target that is itself a .lnk comes back unresolved.
                if (filePath.EndsWith(kShortcutExt, StringComparison.OrdinalIgnoreCase))
                {
                    resolvedFilePath = GetShortcutTargetFile(filePath);
                    if (!File.Exists(resolvedFilePath))
                    {
                        resolvedFilePath = string.Empty;
                    }    
                }   
            }   
            else
            {
                resolvedFilePath = string.Empty;
            }

            return resolvedFilePath;
        }

        public static string GetShortcutTargetFile(string shortcutFilepath)
        {
            if (File.Exists(shortcutFilepath) == false)
            {
                return string.Empty;
            }

            string shortcutTargetFile = string.Empty;

            lock (shellFileAccessLock)
            {
                // CreateShortcut on an existing .lnk loads its settings, and nothing is written
                // because Save is not called, so this only reads TargetPath.
                IWshShortcut myShortcut = (IWshShortcut)wshShell.CreateShortcut(shortcutFilepath);

                shortcutTargetFile = myShortcut.TargetPath;
            }

            return shortcutTargetFile;
        }

        public static void DeleteShortcutOrRecycleFile(string filepath)
        {
            // Shortcuts are deleted permanently with File.Delete, and any other path goes to the
            // Recycle Bin.
            if (filepath.EndsWith(kShortcutExt, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(filepath);
            }
            else
            {
                DeleteFileToRecycleBin(filepath);
            }
        }
        
        public static void DeleteFileToRecycleBin(string filepath)
        {
            FileSystem.DeleteFile(filepath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        /// <summary>
        /// Returns the input paths that got no shortcut, either because they don't end in .txt
        /// (case-insensitive) or because a shortcut of that name already exists. An empty array
        /// means every file was linked, and the destination folder is created first if missing.
        /// </summary>
        public static string[] CreateShortcutsInFolder(string destinationPath, string[] filepaths)
        {
            DirectoryInfo destinationFolder = new DirectoryInfo(destinationPath);
            if (!destinationFolder.Exists)
            {
                destinationFolder.Create();
            }
            string shortcutPath;
            List<string> noShortcutcreated = new List<string>();
            foreach (string filepath in filepaths)
            {
                if (filepath.EndsWith(kTextFileExt, true, null))
                {
                    shortcutPath = destinationFolder.FullName + kFolderSeperator;
                    shortcutPath += Path.GetFileName(filepath) + kShortcutExt;
                    if (!File.Exists(shortcutPath))
                    {
                        lock (shellFileAccessLock)
                        {
                            IWshShortcut shortcut = (IWshShortcut)wshShell.CreateShortcut(shortcutPath);
                            // GetFullPath makes a relative input absolute against the current
                            // directory, so the link still works when opened from elsewhere.
                            shortcut.TargetPath = Path.GetFullPath(filepath);
                            shortcut.Description = Path.GetFileName(filepath);
                            shortcut.Save();
                        }
                    }
                    else
                    {
                        noShortcutcreated.Add(filepath);
                    }
                }
                else
                {
                    noShortcutcreated.Add(filepath);
                }
            }
            return noShortcutcreated.ToArray();
        }

#endregion //} Public Methods

#region ShellUtils //{

        public static void LaunchFilePath(string filepath)
        {
            Process.Start(filepath);
        }

        /// <summary>
        /// Process.ProcessName carries no .exe extension, so processName should be given without
        /// it, and the match ignores case.
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            bool processRunning = false;
            try
            {

                Process[] processList = Process.GetProcesses();

                // The loop runs over the whole list even after a match, so every Process object
                // returned is closed and disposed.
                foreach (var process in processList)
                {
                    if (process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                    {
                        processRunning = true;
                    }
                    process.Close();
                    process.Dispose();
                }
            }
            catch (Exception ex)
            {
                // On an error the result is whatever was found before it, so a failure early in
                // the scan reports false.
                ClientLogging.Instance.Log("Error getting IsProcessRunning information.");
                ClientLogging.Instance.LogException(ex);
            }

            return processRunning;
        }
#endregion //} ShellUtils
    }
}
