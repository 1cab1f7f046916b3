/*
 * A generic tree node holding a value and a list of children. The list is created empty and never
 * replaced, so children are added to it in place.
 */
using System.Collections.Generic;

namespace ElbeZo_Office_Plugin_Library.UI.Model
{
    public class TreeNode<T>
    {
        public TreeNode(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
        public List<TreeNode<T>> Children { get; } = new List<TreeNode<T>>();
    }
}
