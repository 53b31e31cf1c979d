/*
 * Declares an attribute, derived from the library's JsonContainerAttribute, that marks a class or
 * interface for array-form serialization. It carries an AllowNullItems flag, and its three
 * constructors set nothing, set the flag, or pass a container id to the base class.
 */
#nullable disable

using System;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Newtonsoft.Json;

/// <summary>
/// Instructs the <see cref="JsonSerializer"/> to always serialize the collection as an array, even if it is empty.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
internal sealed class JsonArrayAttribute : JsonContainerAttribute
{
    /// <summary>
    /// Backing field for AllowNullItems; false unless set by the bool constructor or the property.
    /// </summary>
    private bool _allowNullItems;

    /// <summary>
    /// Gets or sets a value indicating whether null items are allowed in the collection.
    /// </summary>
    /// <value><c>true</c> if null items are allowed in the collection; otherwise, <c>false</c>.</value>
    public bool AllowNullItems
    {
        get => _allowNullItems;
        set => _allowNullItems = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonArrayAttribute"/> class.
    /// </summary>
    public JsonArrayAttribute()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonArrayAttribute"/> class with a flag indicating whether null items are allowed in the collection.
    /// </summary>
    /// <param name="allowNullItems"><c>true</c> if null items are allowed in the collection; otherwise, <c>false</c>.</param>
    public JsonArrayAttribute(bool allowNullItems)
    {
        // Leaves the container id unset, unlike the string overload, which passes its id to the
        // base class.
        _allowNullItems = allowNullItems;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonArrayAttribute"/> class with the specified container Id.
    /// </summary>
    /// <param name="id">The container Id.</param>
    public JsonArrayAttribute(string id) : base(id)
    {
    }
}
