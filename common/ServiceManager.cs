using System;
using System.Collections.Generic;
using System.Linq;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>Sends the service's ProcessRequest operations (ServiceOperations) and reads their data sets.</summary>
    public static class ServiceManager
    {
        /// <summary>Sends one operation and forgets it; a failure or refusal is only logged.</summary>
        public static void InvokeOperation(string strModuleId, string strOperationCode, SLDataSet dsData)
        {
            Send(strOperationCode, dsData ?? new SLDataSet(), delegate(SLResponse response, Exception error)
            {
                if (error != null || !response.ResponseStatus)
                    LogManager.WriteErrorLog("ServiceManager.cs", "InvokeOperation " + strOperationCode, error ?? new InvalidOperationException(response.ResponseMsg));
            }, strModuleId);
        }

        /// <summary>Sends an operation; completed runs on the UI thread with the answer, or with the call's error.</summary>
        internal static void Send(string operationCode, SLDataSet data, Action<SLResponse, Exception> completed, string moduleId = ServiceOperations.Module)
        {
            WCFClient client = new WCFClient();
            client.ProcessRequestCompleted += delegate(object sender, ProcessRequestCompletedEventArgs e)
            {
                Exception error = e.Error ?? (e.Result == null ? new InvalidOperationException("The service gave no answer to operation " + operationCode + ".") : null);
                completed(error == null ? e.Result : null, error);
            };
            client.ProcessRequestAsync(new SLRequest { ModuleId = moduleId, OperationCode = operationCode, RequestSLDataSet = data });
        }

        /// <summary>Sends an operation: read takes the answer; done gets the logged error of the call or of read, or null.</summary>
        internal static void Send(string operationCode, SLDataSet data, string file, string method, Action<SLResponse> read, Action<Exception> done)
        {
            Send(operationCode, data, delegate(SLResponse response, Exception error)
            {
                try
                {
                    if (error != null)
                        throw error;
                    read(response);
                }
                catch (Exception ex)
                {
                    LogManager.WriteErrorLog(file, method, ex);
                    error = ex;
                }
                done(error);
            });
        }

        /// <summary>A data set whose Tables["0"].Rows[0] holds the fields: name, value, name, value... (null as "").</summary>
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

        /// <summary>The rows of a table in row order; none when the table is missing.</summary>
        internal static IEnumerable<SLDataRow> GetRows(SLDataSet data, string tableName)
        {
            SLDataTable table;
            if (data == null || !data.Tables.TryGetValue(tableName, out table))
                return Enumerable.Empty<SLDataRow>();
            return table.Rows.OrderBy(pair => pair.Key).Select(pair => pair.Value);
        }

        internal static SLDataRow GetFirstRow(SLDataSet data, string tableName)
        {
            return GetRows(data, tableName).FirstOrDefault();
        }

        /// <summary>A field of a row as text; null for a missing row or field.</summary>
        internal static string GetField(SLDataRow row, string field)
        {
            return row == null ? null : (string)row[field];
        }

        /// <summary>A flag as the service writes it ("1"), also "true"/"Y"/"ON".</summary>
        internal static bool IsFlagSet(string value)
        {
            value = (value ?? string.Empty).Trim().ToUpperInvariant();
            return value == "1" || value == "TRUE" || value == "Y" || value == "ON";
        }
    }
}
