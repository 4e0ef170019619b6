/*
 * Runs one configured SQL text or stored procedure on the connection held by the base task,
 * binding the Parameter list read from XML by name. No result is read, and any SQL error leaves
 * Perform uncaught.
 */
using System;
using System.Collections.Generic;

namespace AR_TaskHandler
{
    [Serializable]
    public class TaskItemQuery : TaskItem
    {
        public System.Data.CommandType QueryType { get; set; }
        public String Query { get; set; }

        [System.Xml.Serialization.XmlElement("Parameter")]
        public List<ParametersPair<String, Object>> Parameters { get; set; }

        public TaskItemQuery()
        {
            // These defaults are set before XML deserialization fills the properties, so a task
            // file can still turn monitoring on or change QueryType.
            this.MonitoringEnabled = false;  
            this.QueryType = System.Data.CommandType.Text;
        }

        public override void Perform()
        {
            Console.WriteLine("Performing task " + this.Name + " of type " + this.GetType());
                       

            using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
            {
                command.Connection = this.SQLConnector;
                command.CommandType = this.QueryType;
                command.CommandText = this.Query;

                if (Parameters.Count > 0 )
                {                                     
                    foreach (ParametersPair<string, object> param in Parameters)
                    {
                        // The value's runtime type, chosen by xsi:type in the task file, decides
                        // each parameter's SQL type.
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter(param.Key, param.Value));
                    }

                }

                

               
                // Measured in seconds, so about four and a half hours.
                command.CommandTimeout = 16000;
                command.ExecuteNonQuery();
            }
        }
    }
}
