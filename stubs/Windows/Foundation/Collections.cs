// Stand-in for Windows.Foundation.Collections: the property set that ApplicationDataContainer.Values is.
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }
}
