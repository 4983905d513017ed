/*
 * Replaces a collection's contents in place, so bindings keep the same instance; the UI gets one
 * reset and then one add per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalveVex.App.ViewModels;

internal static class ObservableCollectionExtensions
{
    public static void ReplaceWith<T>(this ObservableCollection<T> collection, IEnumerable<T> values)
    {
        collection.Clear();
        foreach (var value in values) collection.Add(value);
    }
}
