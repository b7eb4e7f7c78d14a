using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Diagnostics;
using EvoUtilities;

public static class Conn1
{
    /// <summary>
    /// Resolved beside the executable, because a service's working directory is usually the system
    /// folder, not the install folder.
    /// </summary>
    static string m_sOutputDir = Path.GetDirectoryName(Application.ExecutablePath);
    static string m_connectionString = string.Empty;

    /// <summary>
    /// This method check for connection file and decrypt it and store the record in a private variable.
    /// </summary>
    /// <returns>Connection String</returns>
    internal static string ReadConn()
    {
        if (!System.Diagnostics.EventLog.SourceExists("RWSource"))
        {
            System.Diagnostics.EventLog.CreateEventSource("RWSource", "RWLog");
        }

        // Cached after the first success. A failed read leaves the cache empty, so each later call
        // tries the file again.
        if (m_connectionString == string.Empty)
        {
            try
            {
                if (File.Exists(Path.Combine(m_sOutputDir, "RWSCC.txt")))
                {
                    m_connectionString = DecryptFile(Path.Combine(m_sOutputDir, "RWSCC.txt"));
                    EventLog.WriteEntry("RWSource", "m_connectionString loaded from RWSCC.txt");
                }
                else
                {
                    EventLog.WriteEntry("RWSource", "Connection file RWSCC.txt is missing.");
                }               
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("RWSource", "Error in ReadConn(): " + ex.ToString());
            }
        }
        return m_connectionString;
    }

    /// <summary>
    /// This method decrypts a file
    /// </summary>
    /// <param name="sInputFilename">File to decrypt</param>
    /// <returns>Decrypted contents of input file</returns>
    private static string DecryptFile(string sInputFilename)
    {
        FileStream fsInput = new FileStream(sInputFilename,
            FileMode.Open,
            FileAccess.Read);
        string fileContents = string.Empty;

        using (StreamReader reader = new StreamReader(fsInput))
        {
            fileContents = reader.ReadToEnd();
        }
        fsInput.Close();
       
        return DecryptText(fileContents);
    }

    /// <summary>
    /// This method decrypt the text provided and returns the decrypted text
    /// </summary>
    /// <param name="EncrText">Text to decrypt</param>
    /// <returns>Decrypted text</returns>
    private static string DecryptText(string EncrText)
    {
        Crypto en = new Crypto();
        return en.Decrypt(EncrText);
    }

    
}
