using Microsoft.Win32;
using System;

namespace OutlookAgentLib
{
   public static class RegistryKeyExtensions
   {
      /// <summary>
      /// Reads String or Binary values as text. Any other kind, a missing value or an error gives
      /// an empty string.
      /// </summary>
      public static string GetKeyText(this RegistryKey key, string valueName)
      {
         try
         {
            if (key != null && !string.IsNullOrEmpty(valueName))
            {
               var valKind = key.GetValueKind(valueName);
               var val = key.GetValue(valueName);
               if (val != null)
               {
                  if (valKind == RegistryValueKind.String)
                     return val as string;

                  if (valKind == RegistryValueKind.Binary)
                     return ((byte[])val).ArrayToString().TrimEnd('\0');
               }
            }
         }
         catch (Exception ex)
         {
            var eid = ex.HResult;
         }
         return string.Empty;
      }

      /// <summary>
      /// Same as GetKeyText but without null-argument checks; those cases are caught and return an
      /// empty string.
      /// </summary>
      public static string GetValueAsString(this RegistryKey key, string valueName)
      {
         try
         {
            var valKind = key.GetValueKind(valueName);
            var val = key.GetValue(valueName);

            if (valKind == RegistryValueKind.String)
               return val as string;

            if (valKind == RegistryValueKind.Binary)
               return ((byte[])val).ArrayToString().TrimEnd('\0');
         }
         catch (Exception ex)
         {
            var eid = ex.HResult;
         }
         return string.Empty;
      }

      public static void UpdateKeyTextType(this RegistryKey key, string valName, string value)
      {
         try
         {
            // binary data require this to be written back out as type Binary
            if (key != null && !string.IsNullOrEmpty(valName) && !string.IsNullOrEmpty(value))
            {
               string currentVal = string.Empty;
               var val = key.GetValue(valName);
               // A value stored as another kind is rewritten as Binary.
               if (val is byte[] bytes)
                  currentVal = bytes.ArrayToString();

               if (currentVal != value)
               {
                  // Writes only when the text differs, and stores it as UTF-16 binary to keep the
                  // value kind.
                  var newval = value.StringToByteArray();
                  if (newval != null)
                     key.SetValue(valName, newval, RegistryValueKind.Binary);
               }
            }
         }
         catch (Exception ex)
         {
            var eid = ex.HResult;
         }
      }

      /// <summary>
      /// GetKeyText, with surrounding white space trimmed when bTrim is set.
      /// </summary>
      public static string GetKeyText(this RegistryKey key, string valueName, bool bTrim)
      {
         var text = key.GetKeyText(valueName);
         return bTrim ? text.Trim() : text;
      }

      /// <summary>
      /// Writes the text as the given kind: Binary as UpdateKeyTextType does, any other kind as is,
      /// and only when it differs from the stored value.
      /// </summary>
      public static void UpdateKeyTextType(this RegistryKey key, string valName, string value, RegistryValueKind kind)
      {
         if (kind == RegistryValueKind.Binary)
         {
            key.UpdateKeyTextType(valName, value);
            return;
         }

         try
         {
            if (key != null && !string.IsNullOrEmpty(valName) && value != null && key.GetKeyText(valName) != value)
               key.SetValue(valName, value, kind);
         }
         catch (Exception ex)
         {
            var eid = ex.HResult;
         }
      }

      /// <summary>
      /// A DWORD value; a missing value, another kind or an error gives 0.
      /// </summary>
      public static int GetKeyDword(this RegistryKey key, string valueName)
      {
         try
         {
            if (key?.GetValue(valueName) is int val)
               return val;
         }
         catch (Exception ex)
         {
            var eid = ex.HResult;
         }
         return 0;
      }

      /// <summary>
      /// Deletes the named value; a missing value is no error.
      /// </summary>
      public static void DeleteValueAndName(this RegistryKey key, string valueName)
      {
         key.DeleteValue(valueName, false);
      }
   }
}
