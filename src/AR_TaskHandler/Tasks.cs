/*
 * Defines the task list that is read from XML, its shared SQL connection, and the enums and small
 * value types used by the tasks. Perform runs each enabled TaskItem in array order.
 */
using System;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Xml.Serialization;

namespace AR_TaskHandler
{
    [Serializable]
    public enum LoadType
    {
        CSV,
        Oracle,
        SQL,
        EXCEL
    }

    [Serializable]
    public enum ExportType
    {
        CSV,
        Excel,
        Oracle,
        OracleUnmng
    }


    [Serializable]
    public enum DealsList
    {
        ARReport,
        PyramidPerCostumer
    }

    /// <summary>
    /// Plain key and value holder with public fields.
    /// </summary>
    [Serializable]
    public struct ParametersPair<K, V> {

        public K Key;
        public V Value;

        public ParametersPair(K key, V value)
        {
            Key = key;
            Value = value;
        }

    }


    [Serializable]
    public class Tasks
    {
        [XmlElement("TaskItem")]
        public TaskItem[] TaskItems { get; set; }

        [XmlElement("LogFile")]
        public string LogFile { get; set; }

        private SqlConnection sqlConnector;

        /// <summary>
        /// Not serialized. Setting it pushes the same connection to every task, so TaskItems must
        /// already be filled in, because a null array throws here.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public SqlConnection SQLconnector
        {
            get
            {
                return sqlConnector;
            }

            set
            {
                sqlConnector = value;

                foreach (TaskItem Task in this.TaskItems)
                    Task.SQLConnector = sqlConnector;
            }
        }

        /// <summary>
        /// Tasks run one after another in array order. An exception from one task is not caught
        /// here, so the tasks after it do not run.
        /// </summary>
        internal void Perform()
        {
            foreach (TaskItem task in this.TaskItems)
            {
                if (task.Enabled)
                {
                    task.Perform();
                }
            }
        }
    }

    struct DealParameters
    {
        public string DealName;
        public string DealAbbr;
        public string Recipients;
        public string RecipientTitle;
        public string AnalystEmail;
        public string AnalystName;
        public decimal DealCost;
        public int DealCount;
        public bool isMissing;
        public string Region;
    }
}
