/*
 * Turns a typed list into a DataTable by reflection. The BLL batch inserts consume that table by
 * column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace DorlaLio.Helper
{
    /// <summary>
    /// 类型转换
    /// </summary>
    public class ConverHelper
    {
        /// <summary>
        /// 列表转DataTable：每个公共属性一列，每项一行
        /// </summary>
        public static DataTable ToDataTable<T>(List<T> items)
        {
            DataTable dt = new DataTable(typeof(T).Name);
            PropertyInfo[] props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo p in props)
            {
                // DataTable columns cannot be Nullable<T>, so the underlying type is used. For
                // example, int? gives an Int32 column.
                dt.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
            }
            foreach (T item in items)
            {
                DataRow dr = dt.NewRow();
                foreach (PropertyInfo p in props)
                {
                    // A null property value is stored as DBNull.Value, the DataTable form of a
                    // missing value.
                    dr[p.Name] = p.GetValue(item) ?? DBNull.Value;
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }
    }
}
