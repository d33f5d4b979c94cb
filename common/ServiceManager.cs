using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>
    /// Sends ProcessRequest operations of the LanteTorWCF service (codes in ServiceOperations)
    /// and reads their data sets.
    /// </summary>
    public static class ServiceManager
    {
        /// <summary>
        /// Sends one operation and forgets it; a failure is only logged. ("1", "130" saves the
        /// preferences that the login returned.)
        /// </summary>
        public static void InvokeOperation(string strModuleId, string strOperationCode, SLDataSet dsData)
        {
            Send(strModuleId, strOperationCode, dsData ?? new SLDataSet(), delegate(SLResponse response, Exception error)
            {
                if (error != null)
                    LogManager.WriteErrorLog("ServiceManager.cs", "InvokeOperation " + strOperationCode, error);
                else if (response != null && !response.ResponseStatus)
                    LogManager.WriteErrorLog("ServiceManager.cs", "InvokeOperation " + strOperationCode, new InvalidOperationException(response.ResponseMsg));
            });
        }

        /// <summary>
        /// Sends an operation of module ServiceOperations.Module; completed runs on the calling
        /// (UI) thread with the answer, or with the error of a call that failed.
        /// </summary>
        internal static void Send(string operationCode, SLDataSet data, Action<SLResponse, Exception> completed)
        {
            Send(ServiceOperations.Module, operationCode, data, completed);
        }

        internal static void Send(string moduleId, string operationCode, SLDataSet data, Action<SLResponse, Exception> completed)
        {
            SLRequest request = new SLRequest { ModuleId = moduleId, OperationCode = operationCode, RequestSLDataSet = data };
            try
            {
                WCFClient client = new WCFClient();
                client.ProcessRequestCompleted += delegate(object sender, ProcessRequestCompletedEventArgs e)
                {
                    SLResponse response = null;
                    Exception error = e.Error;
                    if (error == null)
                    {
                        response = e.Result;
                        if (response == null)
                            error = new InvalidOperationException("The service gave no answer to operation " + operationCode + ".");
                    }
                    completed(response, error);
                };
                client.ProcessRequestAsync(request);
            }
            catch (Exception ex)
            {
                // No client could be made (no site address): the failure still arrives later, as
                // a failed call does.
                AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
                operation.PostOperationCompleted(delegate { completed(null, ex); }, null);
            }
        }

        /// <summary>
        /// A data set whose Tables["0"].Rows[0] holds the given fields: name, value, name, value...
        /// (null values are sent as "").
        /// </summary>
        internal static SLDataSet CreateRequestData(params string[] namesAndValues)
        {
            SLDataRow row = new SLDataRow();
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
                row[namesAndValues[i]] = namesAndValues[i + 1] ?? string.Empty;

            SLDataTable table = new SLDataTable();
            table.Rows.Add(0, row);
            SLDataSet data = new SLDataSet();
            data.Tables.Add("0", table);
            return data;
        }

        /// <summary>
        /// The rows of a table of the data set in row order; none when the table is missing.
        /// </summary>
        internal static IEnumerable<SLDataRow> GetRows(SLDataSet data, string tableName)
        {
            SLDataTable table;
            if (data == null || data.Tables == null || !data.Tables.TryGetValue(tableName, out table) || table == null || table.Rows == null)
                return Enumerable.Empty<SLDataRow>();
            return table.Rows.OrderBy(pair => pair.Key).Select(pair => pair.Value).Where(row => row != null);
        }

        /// <summary>
        /// The first row of a table, or null.
        /// </summary>
        internal static SLDataRow GetFirstRow(SLDataSet data, string tableName)
        {
            return GetRows(data, tableName).FirstOrDefault();
        }

        /// <summary>
        /// A field of a row as text; null for a missing row or field.
        /// </summary>
        internal static string GetField(SLDataRow row, string field)
        {
            object value = row == null ? null : row[field];
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A flag as the service writes it ("1"), also "true"/"Y"/"ON".
        /// </summary>
        internal static bool IsFlagSet(string value)
        {
            if (value == null)
                return false;
            value = value.Trim();
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Y", StringComparison.OrdinalIgnoreCase) || value.Equals("ON", StringComparison.OrdinalIgnoreCase);
        }

        internal static string ToFlag(bool value)
        {
            return value ? "1" : "0";
        }
    }
}
