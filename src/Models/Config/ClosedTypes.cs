/*
 * Wraps the single ClosedType value read from the ClosedTypes element of Config.xml.
 */
using Plugin.AutoClosing.App.Models.Enums;

namespace Plugin.AutoClosing.App.Models.Config
{
    public class ClosedTypes
    {
        public ClosedType ClosedType { get; set; }
    }
}
