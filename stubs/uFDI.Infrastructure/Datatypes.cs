// Stand-in for the FDI infrastructure API (uFDI.Infrastructure.dll): its serializable list type.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace uFDI.Infrastructure.Datatypes
{
    [CollectionDataContract]
    public class uDTMList<T> : List<T>
    {
        public uDTMList() { }
        public uDTMList(IEnumerable<T> items) : base(items) { }
    }
}
