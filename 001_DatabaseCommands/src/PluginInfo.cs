/*
 * Exposes a fixed identifying string through a static HashCode property.
 */
namespace DatabaseCommands {
    
    public class PluginInfo {

        public static string HashCode {
            
            get {
                return "6ad180b496cde992966c46744fa28493d71424ef";
            }
        }
    }
}
