using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Visualisation;

namespace SandboxLib.Foundations
{
    /// <summary>
    /// Visualises a result of one or more columns at a time
    /// </summary>
    public class Table
    {        
    }

    /// <summary>
    /// Visualises a result of one or more columns at a time
    /// </summary>
    public class Table<T1> : Table 
    {
        /// <summary>
        /// Does nothing, so items added through this overload are not stored.
        /// </summary>
        public void Add(T1 item1) { }
        public Table<T1> Animate(float secs) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Visualises a result of one or more columns at a time
    /// </summary>
    /// <typeparam name="T1">First Column</typeparam>
    /// <typeparam name="T2">Second Column</typeparam>
    public class Table<T1, T2> : IEnumerable<TableRow<T1, T2>>
    {
        /// <summary>
        /// The field initialiser and the constructors both assign Rows. The constructors run after
        /// the initialiser, so their list is the one kept.
        /// </summary>
        public List<TableRow<T1,T2>> Rows = new List<TableRow<T1, T2>>();

        /// <summary>Stores row entries ready to call Each or Animate to produce an animation</summary>
        public Table()
        {
            Rows = new List<TableRow<T1, T2>>();
        }
        public Table(IEnumerable<TableRow<T1, T2>> rows)
        {
            // The rows are copied into a new list, so a filtered table does not share its list
            // with the table it came from.
            Rows = rows.ToList();
        }

        public void Add(T1 item1, T2 item2)
        {
            Rows.Add(new TableRow<T1, T2>(item1, item2));
        }

        public Table<T1, T2> Each(Action<T1, T2> action)
        {
            foreach (var item in Rows)
            {
                action.Invoke(item.Col1, item.Col2);
            }

            return this;
        }

        /// <summary>
        /// Throws if the table is empty.
        /// </summary>
        public TableRow<T1, T2> First()
        {
            return Rows.First();
        }

        /// <summary>
        /// Throws unless exactly one row matches.
        /// </summary>
        public TableRow<T1,T2> Single(Func<TableRow<T1,T2>, bool> action)
        {
            return Rows.Single(action);
        }

        public Table<T1,T2> Skip(int count)
        {
            return new Table<T1,T2>(Rows.Skip(count));
        }

        public Table<T1,T2> Where (Func<TableRow<T1, T2>, bool> action)
        {
            return new Table<T1,T2 >(Rows.Where(action));
        }

        /// <summary>
        /// Converts each row into a TOut value and returns a collection
        /// </summary>
        public List<TOut> Select<TOut>(Func<T1, T2, TOut> action)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Transforms each row between tha stored value and the needed value at intervals to visually display how a system is changing its values.
        /// Use this method like VisualCore.Animate but with multiple colums at a time.
        /// </summary>

        public Table<T1,T2> Animate<TOut>(float secs, Func<T1, T2, TOut> action)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<TableRow<T1, T2>> GetEnumerator()
        {
            return Rows.GetEnumerator();
        }
        public void Clear()
        {
            Rows.Clear();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>
        /// Filter by comparing with Equals on the other column. A null filter means no filter, so
        /// rows cannot be selected by a null value, and a row with a null column throws when a
        /// filter is given.
        /// </summary>
        public IEnumerable<T1> Col1(object col2Filter = null)
        {
            var query = Rows.AsEnumerable();
            if (col2Filter != null) query = query.Where(row => row.Col2.Equals(col2Filter));
            return query.Select(row => row.Col1);
        }

        public IEnumerable<T2> Col2(object col1Filter = null)
        {
            var query = Rows.AsEnumerable();
            if (col1Filter != null) query = query.Where(row => row.Col1.Equals(col1Filter));
            return query.Select(row => row.Col2);
        }

    }

    /// <summary>
    /// Visualises a result of one or more columns at a time
    /// </summary>
    public class Table<T1, T2, T3> : IEnumerable<TableRow<T1, T2, T3>>
    {
        public List<TableRow<T1, T2, T3>> Rows = new List<TableRow<T1, T2, T3>>();

        /// <summary>Stores row entries ready to call Each or Animate to produce an animation</summary>
        public Table()
        {
            Rows = new List<TableRow<T1, T2, T3>>();
        }
        public Table(IEnumerable<TableRow<T1, T2, T3>> rows)
        {
            Rows = rows.ToList();
        }

        public void Add(T1 item1, T2 item2, T3 item3)
        {
            Rows.Add(new TableRow<T1, T2, T3>(item1, item2, item3));
        }

        /// <summary>
        /// Throws unless the table has exactly one row.
        /// </summary>
        public TableRow<T1,T2,T3> Single()
        {
            //Selects the only table row in the table
            return Rows.Single();
        }

        public TableRow<T1,T2,T3> Single(Func<TableRow<T1,T2,T3>, bool> action)
        {
            return Rows.Single(action);
        }

        public Table<T1,T2,T3> Where(Func<TableRow<T1,T2,T3>, bool> action)
        {
            return new Table<T1, T2, T3>(Rows.Where(action));
        }

        public Table<T1, T2, T3> Each(Action<T1, T2, T3> action)
        {
            throw new NotSupportedException();
        }

        public Table<T1, T2, T3> Animate<TOut>(float secs, Func<T1, T2, T3, TOut> action)
        {
            throw new NotSupportedException();
        }
        public IEnumerable<T1> Col1(object col2Filter = null)
        {
            var query = Rows.AsEnumerable();
            if (col2Filter != null) query = query.Where(row => row.Col2.Equals(col2Filter));
            return query.Select(row => row.Col1);
        }

        public IEnumerable<T2> Col2(object col1Filter = null)
        {
            var query = Rows.AsEnumerable();
            if (col1Filter != null) query = query.Where(row => row.Col1.Equals(col1Filter));
            return query.Select(row => row.Col2);
        }

        /// <summary>
        /// Both filters apply together, so only rows matching both are returned.
        /// </summary>
        public IEnumerable<T3> Col3(object col1Filter = null, object col2Filter = null)
        {
            var query = Rows.AsEnumerable();
            if (col1Filter != null) query = query.Where(row => row.Col1.Equals(col1Filter));
            if (col2Filter != null) query = query.Where(row => row.Col2.Equals(col2Filter));
            return query.Select(row => row.Col3);
        }

        public IEnumerator<TableRow<T1, T2, T3>> GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Visualises a result of one or more columns at a time
    /// </summary>
    public class Table<T1, T2, T3, T4> : IEnumerable<TableRow<T1, T2, T3, T4>>
    {
        public List<TableRow<T1, T2, T3, T4>> Rows = new List<TableRow<T1, T2, T3, T4>>();

        /// <summary>Stores row entries ready to call Each or Animate to produce an animation</summary>
        public Table()
        {
            Rows = new List<TableRow<T1, T2, T3, T4>>();
        }
        public Table(IEnumerable<TableRow<T1, T2, T3, T4>> rows)
        {
            Rows = rows.ToList();
        }

        public void Add(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            Rows.Add(new TableRow<T1, T2, T3, T4>(item1, item2, item3, item4));
        }

        public TableRow<T1,T2,T3,T4> Single(Func<TableRow<T1,T2,T3,T4>, bool> action)
        {
            return Rows.Single(action);
        }

        public Table<T1, T2, T3, T4> Each(Action<T1, T2, T3, T4> action)
        {
            foreach (var item in Rows)
            {
                action.Invoke(item.Col1, item.Col2, item.Col3, item.Col4);
            }

            return this;
        }

        public Table<T1, T2, T3, T4> Animate<TOut>(float secs, Func<T1, T2, T3, T4, TOut> action)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<TableRow<T1, T2, T3, T4>> GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Visualises the values that map one type to another just the way a List/Dictionary maps Input and Output
    /// Usually the Key of a Dictionary is a unique type and you can only have one entry to visualise.
    /// With the TableColumn Object, many entries can have the same input value and each will be animated independantly.
    /// </summary>
    public class TableColumn<TIn, TOut>
    {
        private List<TIn> _in;
        public List<TOut> All;

        public TableColumn()
        {
            _in = new List<TIn>();
            All = new List<TOut>();
        }
        public void Add(TIn item1, TOut item2)
        {
            _in.Add(item1);
            All.Add(item2);
        }

        /// <summary>
        /// Returns the value for the first entry equal to i. A missing key gives IndexOf -1, so the
        /// list indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public TOut this[TIn i]
        {
            get
            {
                return All[_in.IndexOf(i)];
            }
        }
    }

    public class TableRow<T1>
    {
        public T1 Col1;

    }
}
