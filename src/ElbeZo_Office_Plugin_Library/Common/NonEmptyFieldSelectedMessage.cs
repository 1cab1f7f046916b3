using ElbeZo_Office_Plugin_Library.Model;
using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Published when a field with cells was selected in the tree.</summary>
    public class NonEmptyFieldSelectedMessage : PubSubEvent<FieldBase>
    {
    }
}
