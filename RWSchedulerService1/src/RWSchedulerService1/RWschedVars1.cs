/*
 * Holds the state of an import wizard as public static fields, so every caller in the process
 * reads and writes one shared copy. The two reset methods return the fields to their starting
 * values between imports. ResetWizImpVars clears the settings of the current configuration and
 * recreates the font. ResetAllWizImpVars also clears the data-type tables, the pixel width and the
 * GL and bank import flags.
 */
using System;

namespace RWSchedulerService1
{
   /// <summary>
   /// Static, so this state is shared process-wide and is not tied to any single import run.
   /// </summary>
   internal static class RWschedVars1
   {

      public static long WizImpConfId = 0;
      public static string WizImpConfName = null;
      public static string WizImpConfDesc = null;
      public static string WizImpFilePath1 = null;
      public static string WizImpFileExt = null;
      public static int WizImpNoCols = 0;
      /// <summary>
      /// Fixed at 100 entries, like the title, mapping and DB/CR arrays; a column index of 100 or
      /// more falls outside them and throws IndexOutOfRangeException.
      /// </summary>
      public static Boolean[] WizImpChkCol = new Boolean[100];
      public static System.Collections.ObjectModel.Collection<string> WizImpWorksheetItems = new System.Collections.ObjectModel.Collection<string>();
      public static string WizImpWorksheetName = null;
      /// <summary>
      /// Both resets only Clear the collections and never replace them, so references to them held
      /// elsewhere stay valid.
      /// </summary>
      public static System.Collections.ObjectModel.Collection<int> WizImpPline = new System.Collections.ObjectModel.Collection<int>();
      public static Boolean WizImpFirstLineColNames = false;
      /// <summary>
      /// The font holds a GDI+ handle; ResetWizImpVars disposes it and builds a new one, while
      /// ResetAllWizImpVars leaves it as it is.
      /// </summary>
      public static System.Drawing.Font WizImptxtFont = new System.Drawing.Font("Courier New", 10, System.Drawing.GraphicsUnit.Point);
      public static string WizImpdelChar = null;
      public static string[] WizImpColTitles = new string[100];
      public static string[] WizImpNewColTitles = new string[100];
      public static Boolean WizImpSelAllCols = false;
      public static Boolean WizImprComma = false;
      public static Boolean WizImprVerBar = false;
      public static Boolean WizImprTab = false;
      public static Boolean WizImprSemmi = false;
      public static Boolean WizImprFixed = false;
      public static Boolean WizImprOther = false;
      public static string WizImpOtherChar = null;
      public static int WizImpEditCellCol = -1;
      public static Boolean WizImpGlDataImport = false;
      public static Boolean WizImpBsDataImport = false;
      public static Boolean WizImpLoadLastConfig = false;
      public static Boolean WizImpMappings = false;
      public static Boolean WizImpSettingsLoaded = false;
      public static Boolean WizImpLoadedSettingsChanged = false;
      public static float WizImpAvgPixPerChar = 0;
      public static System.Collections.ObjectModel.Collection<int> WizImpCharIndx = new System.Collections.ObjectModel.Collection<int>();  //temporary storage of index list from csv to fixed position
      /// <summary>
      /// Sized 20 by 20, which is smaller than the 100-entry column arrays.
      /// </summary>
      public static string[,] WizImpDatatype = new string[20, 20];
      public static string[] WizImpColType = new string[20];
      public static int WizImpSqlDateFormatNo = 0;
      public static string[] WizImpToMapped = new string[100];
      public static string[] WizImpDBCR = new string[100];
      /// <summary>
      /// Neither reset method touches this field, so a job id set here survives both resets.
      /// </summary>
      public static int WizImpJobId = 0;


      /// <summary>
      /// Keeps WizImpGlDataImport, WizImpBsDataImport, WizImpAvgPixPerChar, WizImpDatatype and
      /// WizImpColType, unlike ResetAllWizImpVars, but replaces the font.
      /// </summary>
      public static void ResetWizImpVars()
      {
         WizImpConfId = 0;
         WizImpConfName = null;
         WizImpConfDesc = null;
         WizImpFilePath1 = null;
         WizImpFileExt = null;
         WizImpMappings = false; // The import configuration is defined by mappings table
         WizImpNoCols = 0;
         // Array.Clear keeps the same array objects and only sets booleans to false and strings to
         // null, so lengths stay at 100.
         System.Array.Clear(WizImpChkCol, 0, WizImpChkCol.Length);
         WizImpWorksheetItems.Clear();
         WizImpWorksheetName = null;
         WizImpPline.Clear();
         WizImpCharIndx.Clear();
         WizImpFirstLineColNames = false;
         // The old font is disposed before the field is reassigned, so its handle is freed at
         // once; the new font has the same face, size and unit as the initial one.
         WizImptxtFont.Dispose();
         WizImptxtFont = new System.Drawing.Font("Courier New", 10, System.Drawing.GraphicsUnit.Point);
         WizImpdelChar = null;
         System.Array.Clear(WizImpColTitles, 0, WizImpColTitles.Length);
         System.Array.Clear(WizImpNewColTitles, 0, WizImpNewColTitles.Length);
         System.Array.Clear(WizImpToMapped, 0, WizImpToMapped.Length);
         System.Array.Clear(WizImpDBCR, 0, WizImpDBCR.Length);
         WizImpSelAllCols = false;
         WizImpSelAllCols = false;
         WizImprComma = false;
         WizImprVerBar = false;
         WizImprTab = false;
         WizImprSemmi = false;
         WizImprFixed = false;
         WizImprOther = false;
         WizImpOtherChar = null;
         WizImpEditCellCol = -1;
         WizImpLoadLastConfig = false;
         WizImpSettingsLoaded = false;//(for site only)we only need to load the setting once
         WizImpLoadedSettingsChanged = false;
         WizImpSqlDateFormatNo = 0;
      }

      public static void ResetAllWizImpVars()
      {
         WizImpConfId = 0;
         WizImpConfName = null;
         WizImpConfDesc = null;
         WizImpFilePath1 = null;
         WizImpFileExt = null;
         WizImpNoCols = 0;
         System.Array.Clear(WizImpChkCol, 0, WizImpChkCol.Length);
         WizImpWorksheetItems.Clear();
         WizImpWorksheetName = null;
         WizImpPline.Clear();
         WizImpFirstLineColNames = false;
         WizImpdelChar = null;
         System.Array.Clear(WizImpColTitles, 0, WizImpColTitles.Length);
         System.Array.Clear(WizImpNewColTitles, 0, WizImpNewColTitles.Length);
         System.Array.Clear(WizImpToMapped, 0, WizImpToMapped.Length);
         System.Array.Clear(WizImpDBCR, 0, WizImpDBCR.Length);
         WizImpSelAllCols = false;
         WizImprComma = false;
         WizImprVerBar = false;
         WizImprTab = false;
         WizImprSemmi = false;
         WizImprFixed = false;
         WizImprOther = false;
         WizImpOtherChar = null;
         WizImpEditCellCol = -1;
         WizImpGlDataImport = false;
         WizImpBsDataImport = false;
         WizImpLoadLastConfig = false;
         WizImpMappings = false; // The import configuration is defined by mappings table
         WizImpSettingsLoaded = false;//(for site only)we only need to load the setting once
         WizImpLoadedSettingsChanged = false;
         WizImpAvgPixPerChar = 0; // For fixed fields, width of each char in pixel
         WizImpCharIndx.Clear();
         // For a two-dimensional array Length counts all 400 cells, so this clears every row and
         // not just the first.
         System.Array.Clear(WizImpDatatype, 0, WizImpDatatype.Length);
         System.Array.Clear(WizImpColType, 0, WizImpColType.Length);
         WizImpSqlDateFormatNo = 0;
      }

	   }
}
