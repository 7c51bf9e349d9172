using System;

namespace WPFExtensionLibrary.General {

   /// <summary>
   /// Provides a set of extension methods for working with Enum types
   /// </summary>
   public static class EnumUtils {

      /// <summary>
      /// Determines if the provided enum has the provided value as a flag.  If the provided value
      /// is present the method returns true
      /// </summary>
      public static bool IsEnum<T>(this Enum src, T value) where T : Enum {
         // True when the two values share any set bit. A value of zero never matches.
         return (Convert.ToInt32(src) & Convert.ToInt32(value)) > 0;
      }
   }
}
