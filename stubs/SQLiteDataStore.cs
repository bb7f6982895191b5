// Stand-in for the host panel's data store: records in a SQLite file through sqlite-net, with the
// SQLiteNetExtensions relations (OneToMany lists filled, ForeignKey columns set from ManyToOne) done here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ModuleShared
{
    public class SQLiteDataStore : IDataStoreProvider
    {
        private readonly SQLiteConnection db;

        public SQLiteDataStore(string path)
        {
            db = new SQLiteConnection(path);
        }

        public void RegisterRecordType<T>()
        {
            lock (db) db.CreateTable(typeof(T));
        }

        public IEnumerable<T> Get<T>()
        {
            lock (db) return GetAll(typeof(T)).Cast<T>().ToList();
        }

        public void Add<T>(T record)
        {
            lock (db)
            {
                SetForeignKeys(record);
                db.Insert(record);
            }
        }

        public void Update<T>(T record)
        {
            lock (db)
            {
                SetForeignKeys(record);
                db.Update(record);
            }
        }

        // All rows of a table, each OneToMany list holding the child rows whose ForeignKey column names the row.
        private List<object> GetAll(Type type)
        {
            var mapping = db.GetMapping(type);
            var rows = db.Query(mapping, $"select * from \"{mapping.TableName}\"");
            foreach (var list in type.GetProperties().Where(p => p.IsDefined(typeof(OneToManyAttribute))))
            {
                var childType = list.PropertyType.GetGenericArguments()[0];
                var key = childType.GetProperties()
                    .First(p => p.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType == type);
                var childrenByParent = GetAll(childType).ToLookup(key.GetValue);
                foreach (var row in rows)
                {
                    var items = (IList)Activator.CreateInstance(list.PropertyType);
                    foreach (var child in childrenByParent[mapping.PK.GetValue(row)])
                    {
                        items.Add(child);
                    }

                    list.SetValue(row, items);
                }
            }

            return rows;
        }

        private void SetForeignKeys(object record)
        {
            var properties = record.GetType().GetProperties();
            foreach (var key in properties)
            {
                var foreignType = key.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType;
                var parent = properties.FirstOrDefault(p => p.IsDefined(typeof(ManyToOneAttribute)) &&
                                                            p.PropertyType == foreignType)?.GetValue(record);
                if (parent != null)
                {
                    key.SetValue(record, db.GetMapping(foreignType).PK.GetValue(parent));
                }
            }
        }
    }
}
