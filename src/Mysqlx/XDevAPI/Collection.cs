using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using MySqlX.Data;
using MySqlX.XDevAPI.Relational;
using MySqlX.XDevAPI.CRUD;
using MySql.Data.Common;
using MySqlX.XDevAPI.Common;

namespace MySqlX.XDevAPI
{
    /// <summary>
    /// Represents a document Collection
    /// </summary>
    public class Collection : DatabaseObject
    {
        /// <summary>
        /// Inserts one or more documents into this collection.
        /// </summary>
        /// <param name="items"></param>
        public AddStatement Add(params object[] items)
        {
            AddStatement stmt = new AddStatement(this);
            return stmt.Add(items);
        }

        /// <summary>
        /// Removes documents that match the search criteria in this document.
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public RemoveStatement Remove(string condition)
        {
            RemoveStatement stmt = new RemoveStatement(this);
            return stmt.Remove(condition);
        }

        /// <summary>
        /// Removes a document with a given Id.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Result RemoveOne(object id)
        {
            RemoveStatement stmt = new RemoveStatement(this);
            return stmt.RemoveOne(id);
        }

        /// <summary>
        /// Update existing documents in a collection
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public ModifyStatement Modify(string condition)
        {
            ModifyStatement stmt = new ModifyStatement(this);
            // A null condition leaves the statement without a filter.
            return stmt.Where(condition);
        }

        /// <summary>
        /// Replaces an existing document in this collection.
        /// </summary>
        /// <param name="id">The Id of the document to replace.</param>
        /// <param name="doc">The new document that will replace the existing one.</param>
        /// <returns>Number of documents replaced.</returns>
        public Result ReplaceOne(object id, object doc)
        {
            DbDoc newDoc = new DbDoc(doc);
            // Forces _id to the given id, overriding any _id already in the document.
            newDoc.SetValue("_id", new JsonLiteral(id));
            // "$" targets the document root, so the whole stored document is replaced rather than
            // single fields.
            return Modify("_id = :docId").Set("$", newDoc).Bind("docId", id).Execute();
        }

        /// <summary>
        /// Adds a new document to the collection if its Id isn't already in use. If there is a document
        /// with the given Id then it will be replaced. If there is no document with the given Id then the new,
        /// document will be added.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public Result AddOrReplaceOne(object id, object doc)
        {
            DbDoc newDoc = new DbDoc(doc);
            newDoc.SetValue("_id", new JsonLiteral(id));

            // The lookup decides the path. An existing id goes through ReplaceOne, which sets _id
            // from id again. Otherwise the document is added with _id already set.
            var result = Find("_id = :docId").Bind("docId", id).Execute();

            if (result.DocumentsAffected > 0)
                return ReplaceOne(id, doc);
            else
                return Add(newDoc).Execute();
        }


        /// <summary>
        /// Counts the number of documents in this collection.
        /// </summary>
        /// <returns>The number of documents in this collection.</returns>
        public long Count()
        {
            // Returns 0 when the count query yields no row.
            using (Result result = Session.InternalSession.GetCollectionCountResult(Schema.Name, Name))
                return result.Next() ? ((DbDoc)result.Current)["count"].AsLong : 0;
        }


        /// <summary>
        /// Checks for the existence of documents in this collection.
        /// </summary>
        /// <param name="condition">Expression to use to identify documents in this collection. If it is null then all
        /// documents in this collection will be returned.</param>
        /// <returns>A <see cref="FindStatement"/> object.</returns>
        public FindStatement Find(string condition = null)
        {
            FindStatement stmt = new FindStatement(this);
            return stmt.Where(condition);
        }

        /// <summary>
        /// Creates an index.
        /// </summary>
        /// <param name="indexName"></param>
        /// <param name="indexDefinition"></param>
        public void CreateIndex(string indexName, object indexDefinition)
        {
            Session.InternalSession.CreateIndex(Schema.Name, Name, indexName, indexDefinition, true);
        }

        /// <summary>
        /// Drops the given index.
        /// </summary>
        /// <param name="indexName">The name of the index to be dropped.</param>
        public void DropIndex(string indexName)
        {
            Session.InternalSession.DropIndex(Schema.Name, Name, indexName);
        }

        /// <summary>
        /// Verifies this collection's existence.
        /// </summary>
        /// <returns></returns>
        public override bool ExistsInDatabase()
        {
            // Existence is decided by name among the schema's collections.
            return Schema.GetCollections().ContainsKey(Name);
        }

        /// <summary>
        /// Gets a document in this collection via its _id.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbDoc GetOne(object id)
        {
            FindStatement stmt = new FindStatement(this);
            // At most one row is read. The result is null when nothing matches or the row is not a
            // DbDoc.
            stmt.Limit = 1;
            stmt.Where("_id = :id");
            stmt.Bind("id", id);
            using (Result result = stmt.Execute())
            {
                return result.Next() ? result.FetchOne() as DbDoc : null;
            }
        }
    }
}
