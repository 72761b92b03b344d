using System;
using System.Collections.Generic;

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal static class CollectionHelpers
{
    /// <summary>
    /// Checks whether the list contains at least one item.
    /// </summary>
    /// <typeparam name="T">The generic type</typeparam>
    /// <param name="itemList">The list</param>
    /// <returns>True if the list has items, false otherwise</returns>
    /// <exception cref="System.ArgumentNullException">if the list given is null</exception>
    internal static bool HasItems<T>(List<T> itemList)
    {
        if (itemList == null)
        {
            throw new ArgumentNullException();
        }

        // Only an empty list returns false. A list whose items are all null or default still
        // counts as having items.
        return (itemList.Count == 0) ? false : true;
    }

    /// <summary>
    /// Retrieves the first item from the array, or null/default if the array is empty.
    /// </summary>
    /// <typeparam name="T">The generic type</typeparam>
    /// <param name="itemArray">The array</param>
    /// <returns>Returns the first item of the array, or default</returns>
    /// <exception cref="System.ArgumentNullException">if the array is null</exception>
    internal static T FirstOrDefaultArray<T>(T[] itemArray)
    {
        if (itemArray == null)
        {
            throw new ArgumentNullException();
        }

        // For value types an empty array and a leading default are indistinguishable. Both {0} and
        // an empty int array return 0.
        return (itemArray.Length == 0) ? default(T) : itemArray[0];
    }

    /// <summary>
    /// Retrieves the first item from a list, or null/default if the list is empty.
    /// </summary>
    /// <typeparam name="T">The generic type</typeparam>
    /// <param name="itemList">The list</param>
    /// <returns>Returns the first item of the list, or default</returns>
    /// <exception cref="System.ArgumentNullException">if the list is null</exception>
    internal static T FirstOrDefaultList<T>(List<T> itemList)
    {
        if (itemList == null)
        {
            throw new ArgumentNullException();
        }

        // As with arrays, an empty List<int> and one starting with 0 both return 0.
        return (itemList.Count == 0) ? default(T) : itemList[0];
    }
}
