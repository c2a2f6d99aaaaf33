// Stand-in for the CloudCTI recognition tool's datasource library (CloudCTI.Datasource2),
// which can't be had here: only the members that the MyPhoner plug-in calls, and the calls
// by which the tool drives a datasource, written from what the plug-in does with them.
using System;
using System.Collections.Generic;

namespace CloudCTI.Datasource2
{
    public enum TDatasourceFieldTypeEnum
    {
        dftString,
        dftPopUpUri,
        dftPhoneNumber
    }

    public enum TDatasourceLogLevelEnum
    {
        llWarning,
        llError
    }

    public class TDatasourceField
    {
        public String Identifier { get; set; }
        public String FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
    }

    public abstract class TDatasourceBase
    {
        public event Action<TDatasourceLogLevelEnum, String> LogEvent;

        public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();

        public bool Failed { get; protected set; }

        public int? Total
        {
            get { return GetTotal(); }
        }

        public void Initialize(string aJsonDatasourceSettings, bool aFullImport)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            CreateDatasourceFields();
        }

        public List<string[]> ReadRows(int aRequestSize)
        {
            var list = new List<string[]>();
            int index = 0;
            int? total = GetTotal();
            while (AddDatasourceRows(ref index, aRequestSize, total, list) && !Failed)
            {
            }
            return list;
        }

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
        }

        protected abstract void CreateDatasourceFields();

        protected virtual int? GetTotal()
        {
            return null;
        }

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected void AddDatasourceField(TDatasourceField aField)
        {
            Fields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }
    }
}
