using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;

namespace CytofShared
{
    /// <summary>
    /// A table of the typed record sets (MCDSchema, MCDPublic, IMCSlides) whose rows are TRow and
    /// which LINQ reads as a sequence of TRow.
    /// </summary>
    public abstract class RecordTable<TRow> : TypedTableBase<TRow> where TRow : RecordRow
    {
        protected RecordTable(string tableName)
        {
            this.TableName = tableName;
        }

        /// <summary>
        /// Adds the integer ID column as the table's primary key.
        /// </summary>
        protected void AddKey()
        {
            this.PrimaryKey = new[] { this.AddColumn("ID", typeof(int)) };
        }

        protected TRow NewTypedRow()
        {
            return (TRow)this.NewRow();
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return (TRow)Activator.CreateInstance(typeof(TRow), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { builder }, null);
        }
    }

    /// <summary>
    /// A row of the typed record sets. Its typed setters announce the column that changed, so
    /// views bound to the row refresh.
    /// </summary>
    public abstract class RecordRow : DataRow, INotifyPropertyChanged
    {
        protected RecordRow(DataRowBuilder builder) : base(builder)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected T Get<T>(string column)
        {
            return this.Field<T>(column);
        }

        protected void Set<T>(string column, T value)
        {
            this.SetField(column, value);
            this.RaisePropertyChanged(column);
        }

        /// <summary>
        /// Copies the values of the columns that both rows have. The row keeps its own ID, the
        /// columns that link it to its parent and the kept columns. A null source copies nothing.
        /// </summary>
        protected void CopyValues(DataRow source, params string[] keptColumns)
        {
            if (source == null)
            {
                return;
            }

            var parentKeys = this.Table.ParentRelations.Cast<DataRelation>().SelectMany(r => r.ChildColumns).ToList();
            foreach (DataColumn column in this.Table.Columns)
            {
                if (column.ColumnName == "ID" || keptColumns.Contains(column.ColumnName) || parentKeys.Contains(column) || !source.Table.Columns.Contains(column.ColumnName))
                {
                    continue;
                }

                this[column] = source[column.ColumnName];
            }
        }
    }

    /// <summary>
    /// What a typed RowChanged or RowDeleting event carries.
    /// </summary>
    public class RowChangeEvent<TRow> : EventArgs where TRow : DataRow
    {
        public RowChangeEvent(TRow row, DataRowAction action)
        {
            this.Row = row;
            this.Action = action;
        }

        public DataRowAction Action { get; }

        public TRow Row { get; }
    }

    internal static class RecordSet
    {
        internal static DataColumn AddColumn(this DataTable table, string name, Type type, object defaultValue = null)
        {
            var column = table.Columns.Add(name, type);
            if (defaultValue != null)
            {
                column.DefaultValue = defaultValue;
            }

            return column;
        }

        /// <summary>
        /// Links child rows to their parent by key. Removing a parent removes its children, and
        /// committing that removal detaches them too.
        /// </summary>
        internal static void Relate(this DataSet dataSet, string name, DataColumn parent, DataColumn child)
        {
            var relation = dataSet.Relations.Add(name, parent, child);
            relation.ChildKeyConstraint.AcceptRejectRule = AcceptRejectRule.Cascade;
        }
    }
}
