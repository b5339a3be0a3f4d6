/*
 * Lists components and packages as untyped objects with no element shape.
 */
using System.Collections.Generic;

namespace PelsaNix.RestClient
{
    public class Dependencies
    {
        public List<object> components { get; set; }
        public List<object> packages { get; set; }
    }
}
