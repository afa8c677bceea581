// A replacement for SimpleLucene (not served by any registry): the index queue and its tasks that NCIndex's Updater calls, on Lucene.Net 4.8.
using System.Collections.Concurrent;
using SimpleLucene.Impl;

namespace SimpleLucene.IndexManagement
{
    public class IndexOptions
    {
        public FileSystemIndexLocation IndexLocation { get; set; }
        public bool RecreateIndex { get; set; }
    }

    public interface IIndexTask
    {
        IndexOptions IndexOptions { get; }
        void Execute(IIndexService indexService);
    }

    // Tasks queued by anyone, executed by the one who drains the queue.
    public class IndexQueue
    {
        public static readonly IndexQueue Instance = new IndexQueue();

        readonly ConcurrentQueue<IIndexTask> tasks = new ConcurrentQueue<IIndexTask>();

        public void Queue(IIndexTask task)
        {
            tasks.Enqueue(task);
        }

        public bool TryDequeue(out IIndexTask task)
        {
            return tasks.TryDequeue(out task);
        }
    }

    // Replaces the document that has the definition's term with the entity's document.
    public class EntityUpdateTask<T> : IIndexTask
    {
        readonly T entity;
        readonly IIndexDefinition<T> definition;

        public EntityUpdateTask(T entity, IIndexDefinition<T> definition, FileSystemIndexLocation indexLocation)
        {
            this.entity = entity;
            this.definition = definition;
            IndexOptions = new IndexOptions { IndexLocation = indexLocation };
        }

        public IndexOptions IndexOptions { get; private set; }

        public void Execute(IIndexService indexService)
        {
            indexService.IndexWriter.Writer.UpdateDocument(definition.GetIndex(entity), definition.Convert(entity));
        }
    }

    // Deletes the documents whose field holds the value.
    public class EntityDeleteTask<T> : IIndexTask
    {
        readonly string field;
        readonly string value;

        public EntityDeleteTask(FileSystemIndexLocation indexLocation, string field, string value)
        {
            this.field = field;
            this.value = value;
            IndexOptions = new IndexOptions { IndexLocation = indexLocation };
        }

        public IndexOptions IndexOptions { get; private set; }

        public void Execute(IIndexService indexService)
        {
            indexService.IndexWriter.Writer.DeleteDocuments(new Lucene.Net.Index.Term(field, value));
        }
    }
}
