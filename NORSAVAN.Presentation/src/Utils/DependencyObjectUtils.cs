using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORSAVAN.Presentation.Utils
{
    /// <summary>
    /// Ancestor searches start at the parent, so the starting element itself never matches. They
    /// follow VisualTreeHelper parents and return null for a null input or when the root is passed
    /// without a match.
    /// </summary>
    public static class DependencyObjectUtils
    {
        /// <summary>
        ///     Finds the ancestor.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="child">The child.</param>
        /// <returns>Ancestor</returns>
        public static T FindAncestor<T>(this DependencyObject child) where T : DependencyObject
        {
            if (child == null) return null;

            //get parent item
            var parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            if (parentObject is T parent) return parent;

            // Recursion uses one call per tree level.
            return parentObject.FindAncestor<T>();
        }

        /// <summary>
        ///     Finds the ancestor.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="child">The child.</param>
        /// <param name="name">The name.</param>
        /// <returns>Ancestor by type and name.</returns>
        public static T FindAncestor<T>(this DependencyObject child, string name) where T : FrameworkElement
        {
            //get parent item
            if (child == null) return null;

            var parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            if (parentObject is T parent && parent.Name == name) return parent;

            // Name is compared with ordinal, case-sensitive equality. An element of type T with
            // another name is skipped and the walk continues above it.
            return parentObject.FindAncestor<T>(name);
        }

        /// <summary>
        ///     Finds the ancestor.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="child">The child.</param>
        /// <param name="level">The level.</param>
        /// <returns>Ancestor by type and ref level.</returns>
        public static T FindAncestor<T>(this DependencyObject child, ref int level) where T : DependencyObject
        {
            //get parent item
            if (child == null) return null;
            // level is added to, not reset. It counts every step taken, including the step onto
            // the match: from a start of 0, a matching parent gives 1 and a grandparent gives 2.
            // It is also increased when the walk ends at the root without a match.
            level++;
            var parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for

            if (parentObject is T parent) return parent;

            return parentObject.FindAncestor<T>(ref level);
        }

        /// <summary>
        ///     Finds the ancestor.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <param name="predicate">The predicate.</param>
        /// <returns>Ancestor by predicate.</returns>
        public static DependencyObject FindAncestor(this DependencyObject child,
            Func<DependencyObject, bool> predicate)
        {
            //get parent item

            if (child == null) return null;
            var parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            if (predicate(parentObject)) return parentObject;

            // The predicate sees each ancestor in turn, nearest first, and never the starting
            // element.
            return parentObject.FindAncestor(predicate);
        }

        /// <summary>
        ///     Finds the ancestor at.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <param name="level">The level.</param>
        /// <returns>Ancestor by level.</returns>
        public static DependencyObject FindAncestorAt(this DependencyObject child, int level)
        {
            // The loop body always runs once, so a level of 0 or less still returns the parent.
            // Level 1 gives the parent and level 2 the grandparent. The result is null if the tree
            // ends first.
            int currentLevel = 0;
            DependencyObject current;

            do
            {
                current = VisualTreeHelper.GetParent(child);
                child = current;
            } while (++currentLevel < level && current != null);

            return current;
        }

        /// <summary>
        ///     Finds the ancestor of type.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <param name="type">The type.</param>
        /// <returns>Other type</returns>
        public static DependencyObject FindAncestorOfType(this DependencyObject child, Type type)
        {
            //get parent item
            if (child == null) return null;
            // Matches the exact runtime type only, so subclasses do not match, unlike the generic
            // overloads.
            var parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            if (parentObject.GetType() == type) return parentObject;

            return parentObject.FindAncestorOfType(type);
        }

        /// <summary>
        ///     Enumerates all children of the specified parent.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent">The parent.</param>
        /// <returns>All children of parent.</returns>
        public static IEnumerable<T> EnumerateAllDescendants<T>(this DependencyObject parent) where T



            : DependencyObject
        {
            // The starting element is not included. Visual descendants come first in depth-first
            // order, then logical ones not already found. Distinct drops elements present in both
            // trees.
            var collection = new List<T>();

            // The visual walk finds template-generated parts. The logical walk also finds declared
            // content that is not currently in the visual tree.
            FindVisualChildren<T>(collection, parent);
            FindLogicalChildren<T>(collection, parent);

            return collection.Distinct();
        }

        /// <summary>
        ///     Finds the visual children.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collection">The collection.</param>
        /// <param name="parent">The parent.</param>
        private static void FindVisualChildren<T>(this ICollection<T> collection,
            DependencyObject parent) where T : DependencyObject
        {
            int children = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < children; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // The walk continues below a match, so nested matches are collected too.
                if (child is T)
                    collection.Add(child as T);

                FindVisualChildren<T>(collection, child);
            }
        }

        /// <summary>
        ///     Finds the logical children.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collection">The collection.</param>
        /// <param name="parent">The parent.</param>
        private static void FindLogicalChildren<T>(this ICollection<T> collection,
            DependencyObject parent) where T : DependencyObject
        {
            if (parent != null)
            {
                var children = LogicalTreeHelper.GetChildren(parent);
                foreach (T item in LogicalTreeHelper.GetChildren(parent).OfType<T>()) collection.Add(item);

                // Logical children may be plain objects such as strings. Only DependencyObjects
                // are walked further.
                foreach (object child in children)
                    if (child is DependencyObject obj)
                        FindLogicalChildren<T>(collection, obj);
            }
        }
    }
}
