/*
 * Holds a public, mutable map from long keys to CacheBuffer objects, starting empty.
 */
#region

using System.Collections.Generic;
using ViperEngine.Util;

#endregion

namespace ViperEngine
{
    public class InstanceState
    {

        public Dictionary<long, CacheBuffer> CacheBuffers = new Dictionary<long, CacheBuffer>();
    }


}
