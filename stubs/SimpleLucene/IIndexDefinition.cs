// A replacement for SimpleLucene (not served by any registry): the interfaces that NCIndex's Updater calls, on Lucene.Net 4.8.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimpleLucene
{
    public interface IIndexDefinition<T>
    {
        Lucene.Net.Documents.Document Convert(T entity);
        Lucene.Net.Index.Term GetIndex(T entity);
    }

    public interface IIndexService : IDisposable
    {
        Impl.DirectoryIndexWriter IndexWriter { get; }
    }

    public static class IndexServiceExtensions
    {
        // The open service that writes to the folder the options name, or null.
        public static IIndexService WithOptions(this IEnumerable<IIndexService> services, IndexManagement.IndexOptions options)
        {
            var path = options.IndexLocation.GetDirectory().FullName;
            return services.FirstOrDefault(s => s.IndexWriter.Directory.FullName == path);
        }
    }
}
