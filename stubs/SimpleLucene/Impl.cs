// A replacement for SimpleLucene (not served by any registry): the writer, searcher and services that NCIndex's Updater calls, on Lucene.Net 4.8.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace SimpleLucene.Impl
{
    public class FileSystemIndexLocation
    {
        readonly DirectoryInfo directory;

        public FileSystemIndexLocation(DirectoryInfo directory)
        {
            this.directory = directory;
        }

        public DirectoryInfo GetDirectory()
        {
            return directory;
        }
    }

    // Opens a Lucene IndexWriter on a folder when first asked, and commits and closes it on Dispose.
    public class DirectoryIndexWriter : IDisposable
    {
        FSDirectory fsDirectory;
        IndexWriter writer;

        public DirectoryIndexWriter(DirectoryInfo directory, bool recreateIndex)
        {
            Directory = directory;
            RecreateIndex = recreateIndex;
        }

        public DirectoryInfo Directory { get; private set; }
        public bool RecreateIndex { get; private set; }

        public IndexWriter Writer
        {
            get
            {
                if (writer == null)
                {
                    fsDirectory = FSDirectory.Open(Directory);
                    var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48));
                    config.OpenMode = RecreateIndex ? OpenMode.CREATE : OpenMode.CREATE_OR_APPEND;
                    writer = new IndexWriter(fsDirectory, config);
                }
                return writer;
            }
        }

        public void Dispose()
        {
            if (writer != null)
            {
                writer.Commit();
                writer.Dispose();
                fsDirectory.Dispose();
                writer = null;
            }
        }
    }

    public class IndexService : IIndexService
    {
        public IndexService(DirectoryIndexWriter indexWriter)
        {
            IndexWriter = indexWriter;
        }

        public DirectoryIndexWriter IndexWriter { get; private set; }

        // Adds a document for each entity; returns how many were added.
        public int IndexEntities<T>(IEnumerable<T> entities, IIndexDefinition<T> definition)
        {
            int count = 0;
            foreach (var entity in entities)
            {
                IndexWriter.Writer.AddDocument(definition.Convert(entity));
                count++;
            }
            return count;
        }

        public void Dispose()
        {
            IndexWriter.Dispose();
        }

        public override string ToString()
        {
            return "IndexService(" + IndexWriter.Directory.FullName + ")";
        }
    }

    public class DirectoryIndexSearcher
    {
        public DirectoryIndexSearcher(DirectoryInfo directory, bool readOnly)
        {
            Directory = directory;
        }

        public DirectoryInfo Directory { get; private set; }
    }

    public class SearchResult
    {
        public List<Document> Results { get; set; }
    }

    public class SearchService : IDisposable
    {
        readonly FSDirectory fsDirectory;
        readonly DirectoryReader reader;

        public SearchService(DirectoryIndexSearcher indexSearcher)
        {
            fsDirectory = FSDirectory.Open(indexSearcher.Directory);
            reader = DirectoryReader.Open(fsDirectory);
        }

        // Every document that matches the query.
        public SearchResult SearchIndex(Query query)
        {
            var searcher = new IndexSearcher(reader);
            var hits = searcher.Search(query, Math.Max(1, reader.MaxDoc)).ScoreDocs;
            return new SearchResult { Results = hits.Select(h => searcher.Doc(h.Doc)).ToList() };
        }

        public void Dispose()
        {
            reader.Dispose();
            fsDirectory.Dispose();
        }
    }
}
