/*
 * Path builder that takes its elements from a PathSource and relays that source's refresh event as
 * its own. It subscribes in the constructor and unsubscribes in Dispose, after which the source is
 * null. GetElements must therefore not be called after Dispose.
 */
using System;
using cde.maingallery;

namespace cde.treetrace
{
    public class PathSourcePathBuilder : ITreeTracePathBuilder
    {
        private PathSource pathSource;
        
        public event Action OnRefresh;

        public PathSourcePathBuilder(PathSource pathSource)
        {
            this.pathSource = pathSource;
            pathSource.OnRefresh += PathSource_OnRefresh;
        }

        private void PathSource_OnRefresh()
        {
            OnRefresh?.Invoke();
        }
        
        /// <summary>
        /// Делегируем получение элементов пути другой системе, в данном случае PathSource-у.
        /// </summary>
        public PathBuilderElements GetElements()
        {
            return pathSource.GetPBElements();
        }

        /// <summary>
        /// Holds no elements of its own, so there is nothing to clear.
        /// </summary>
        public void Clear()
        {
        }

        public void Dispose()
        {
            pathSource.OnRefresh -= PathSource_OnRefresh;
            this.pathSource = null;
        }
    }
}
