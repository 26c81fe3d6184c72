/*
 * Returns an enum value's DescriptionAttribute text, falling back to its name. A value with no
 * named member, such as a combination of flags, gives null.
 */
using System;
using System.Reflection;


namespace OutlookAgentLib
{
   public static class EnumExtensions
   {
      public static string GetDescription(this Enum value)
      {
         Type type = value.GetType();
         string name = Enum.GetName(type, value);
         if (name != null)
         {
            FieldInfo field = type.GetField(name);
            if (field != null)
            {
               var attr = Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute)) as System.ComponentModel.DescriptionAttribute;
               if (attr != null)
               {
                  return attr.Description;
               }
            }
         }
         return name;
      }
   }
}
