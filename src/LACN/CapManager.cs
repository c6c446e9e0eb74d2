/*
 * Answers postal-code lookups for a municipality from a local SQLite file, cap.db, in the
 * application's base directory. The constructor sets the provider factory and connection string
 * used by the inherited CreateConnection, and records once whether the file exists. Both query
 * methods return an empty list or false without touching the database when it did not. Each query
 * opens its own connection inside a using block, so calls share no state beyond those three
 * fields.
 */
using System;
using Millennium.Queue.Consumer.Dao;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using Beans;

namespace LACN
{
    public class CapManager : BaseDao, IDisposable
    {
        bool _bDbIsPresent;
        public CapManager()
		{
            _providerFactory = DbProviderFactories.GetFactory("System.Data.SQLite");
            _connectionString = "Data Source=" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cap.db") + ";Version=3;";
            // Checked only here, so a cap.db created after construction is ignored by this
            // instance, and one deleted later is still queried.
            _bDbIsPresent = File.Exists(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cap.db"));
        }

        /// <summary>
        /// Retrieves the list of cap linked to a municipality.
        /// </summary>
        /// <param name="comune">Comune used in municipality selection</param>
        /// <returns>List of cap related to comune</returns>
        public List<Cap> GetCapList(string comune)
        {
            List<Cap> list = new List<Cap>();
            if (!_bDbIsPresent)
            {
                return list;
            }
            using (DbConnection conn = CreateConnection())
            {
                StringBuilder query = new StringBuilder();
                query.Append("SELECT DISTINCT capi_cap, comu_cap, prov_cap FROM tab_cap ");
                query.Append(" WHERE comu_cap = @comune OR com2_cap = @comune");
                using (DbCommand command = conn.CreateCommand())
                {
                    command.CommandText = query.ToString();
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@comune";
                    // The name is upper-cased before matching, so it only matches uppercase values
                    // stored in the table; a null comune throws NullReferenceException here.
                    parameter.Value = comune.ToUpper();
                    command.Parameters.Add(parameter);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Cap cap = RetrieveEntry(reader);
                            list.Add(cap);
                        }
                    }

                }
            }
            // Sorts by each Cap's Id after reading rather than in SQL; rows with equal Id come
            // back in no fixed order.
            list.Sort(delegate (Cap p1, Cap p2)
            {
                return p1.Id.CompareTo(p2.Id);
            });
            return list;
        }
        private Cap RetrieveEntry(DbDataReader reader)
        {
            Cap cap = new Cap(Convert.ToString(reader["capi_cap"]), Convert.ToString(reader["comu_cap"]), Convert.ToString(reader["prov_cap"]));
            return cap;
        }

        public bool CapIsValid(string Comune, string Ncap)
        {
            bool exists = false;
            if (!_bDbIsPresent)
            {
                return exists;
            }
            using (DbConnection conn = CreateConnection())
            {
                StringBuilder query = new StringBuilder();
                // Only comu_cap is compared here, unlike GetCapList, so a name held only in
                // com2_cap makes the code invalid.
                query.Append("SELECT COUNT(*) FROM tab_cap WHERE comu_cap = @comune AND capi_cap = @cap");
                using (DbCommand command = conn.CreateCommand())
                {
                    command.CommandText = query.ToString();
                    DbParameter comuneParameter = command.CreateParameter();
                    comuneParameter.ParameterName = "@comune";
                    comuneParameter.Value = Comune.ToUpper();
                    command.Parameters.Add(comuneParameter);
                    DbParameter capParameter = command.CreateParameter();
                    capParameter.ParameterName = "@cap";
                    // A null postal code is sent as DBNull; since capi_cap = NULL never matches in
                    // SQL, COUNT(*) is 0 and the method returns false.
                    capParameter.Value = (object)Ncap ?? DBNull.Value;
                    command.Parameters.Add(capParameter);
                    int count = Convert.ToInt32(command.ExecuteScalar());
                    exists = count != 0;
                    return exists;
                }
            }
        }

        public void Dispose()
        {
        }

    }
}
