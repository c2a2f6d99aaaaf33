/*
 * Loads leads from a web API's lists into the datasource framework as rows holding a display name,
 * a popup URL and one column per phone field. InitializeDatasource reads the settings, then
 * fetches every list id with its lead count and the keys of all "tel" columns;
 * CreateDatasourceFields turns those keys into phone fields. Each AddDatasourceRows call walks the
 * lists in a fixed order and resumes after the leads already consumed, tracked in _leadscount. It
 * fetches pages of 50 leads and builds a row for each lead that has a URL, until the request size
 * is reached. All progress lives in instance fields, so successive calls continue where the last
 * one stopped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CloudCTI.Datasource2;


namespace RUCS2017DatasourceMyPhoner
{
    public class TMyPhonerDatasourceSettings
    {
        /// <summary>
        /// Base address of the API; InitializeDatasource appends a trailing slash so that relative
        /// paths such as "api/v2/lists" can be concatenated directly.
        /// </summary>
        public String ServerUrl { get; set; }
        /// <summary>
        /// Sent on every request as "Authorization: Token " followed by this value.
        /// </summary>
        public String APIKey { get; set; }
    }

    public class TDatasourceMyPhoner : TDatasourceBase
    {
        private TMyPhonerDatasourceSettings _settings;
        private const string _contentType = "application/json";
        private const string _accept = "application/json";

        /// <summary>
        /// Sum of leads_count over all lists, as reported by GetTotal.
        /// </summary>
        private int _total;
        /// <summary>
        /// Leads consumed across all calls, counting those skipped for lacking a URL; this is the
        /// cursor that lets the next call resume.
        /// </summary>
        private int _leadscount;
        private int _pagenumber;
        /// <summary>
        /// Maps each list id to its lead count; insertion order fixes the order in which lists are
        /// read.
        /// </summary>
        private JObject _totallistsandcount;
        private int _totalpagenumber;
        /// <summary>
        /// During one pass, the summed lead counts of the lists already visited, used to turn the
        /// global cursor into an offset within the current list.
        /// </summary>
        private int _leadsbefore;
        /// <summary>
        /// Distinct phone column keys; their order defines the field order and row columns from
        /// index 2 onward.
        /// </summary>
        private List<String> _phonekeys;

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            // When aTotal is null, the comparison is false, so only the request size can stop the
            // call.
            if (_leadscount >= aTotal || aIndex >= aRequestSize)
            {
                return false;
            }


            if(_totallistsandcount == null)
            {
                ViewAllLists();
            }
            if(_phonekeys == null)
            {
                GetColumnNames();
            }
            

            // Reset on each call because the per-list overload accumulates it again from the first
            // list.
            _leadsbefore = 0;
            foreach (var list in _totallistsandcount)
            {
                if(AddDatasourceRows(ref aIndex, aRequestSize, aTotal, aList, list.Key, list.Value) == false)
                {
                    break;
                }
            }

                // Returns true whenever the guard passes; a stop or failure inside a list shows up
                // only through Failed and the guard on the next call.
                return true;
        }

        protected override void CreateDatasourceFields()
        {
            {
                AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.dftString });
                AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dftPopUpUri });
            }


            // Reads _phonekeys without loading it, so InitializeDatasource or AddDatasourceRows
            // must have filled it first.
            foreach(var key in _phonekeys)
            {
                AddDatasourceField(new TDatasourceField() { Identifier = key, FieldLabel = key, FieldType = TDatasourceFieldTypeEnum.dftPhoneNumber });
            }

            
        }

        protected JObject ViewAllLists()
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_settings.ServerUrl + "api/v2/lists");
            httpWebRequest.Headers.Add("Authorization: Token " + _settings.APIKey);
            httpWebRequest.Accept = _accept;
            httpWebRequest.ContentType = _contentType;
           
            using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (Stream stream = httpResponse.GetResponseStream())
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        var result = streamReader.ReadToEnd();
                        // Every list's count is added to _total, and JObject.Add throws if the
                        // response repeats a list id.
                        _totallistsandcount = new JObject();
                        foreach (var list in JToken.Parse(result))
                        {
                            string key = (string)list["id"];
                            int value = (int)list["leads_count"];
                            _total += value;
                        _totallistsandcount.Add(new JProperty(key, value));

                        }
                    }
                }
            }

            return _totallistsandcount;
        }


        protected bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList, string aListId, JToken aLeadsCount)
        {
            
            if (aIndex >= aRequestSize)
            {
                return false;
            }

            try
            {
                // The API is read in pages of 50 leads: 120 leads give 2.4, rounded up to 3 pages,
                // and 50 or fewer give 1 page.
                if((int)aLeadsCount > 50)
                {
                    float pages = (float)aLeadsCount / 50;
                    _totalpagenumber = (int)Math.Ceiling(pages);
                }
                else
                {
                    _totalpagenumber = 1;
                }
                   

              
                // Example: with _leadscount 120 and lists of 100 and 80 leads, the first list gets
                // leadsread 120 and page 3, which exceeds its 2 pages, so it is skipped. The
                // second list gets leadsread 20 and page 1, and its first 20 leads are passed
                // over.
                int leadsread = _leadscount - _leadsbefore;
                _leadsbefore += (int)aLeadsCount;
                _pagenumber = leadsread / 50 + 1;
                // Absolute index within the list of the first lead on the starting page; it keeps
                // counting across pages so that the skip test below compares positions in the
                // whole list.
                int position = (_pagenumber - 1) * 50;
                while (_pagenumber <= _totalpagenumber)
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_settings.ServerUrl + "api/v2/lists/" + aListId + "/leads" + "?page=" + _pagenumber);
                    httpWebRequest.Headers.Add("Authorization: Token " + _settings.APIKey);
                    httpWebRequest.Accept = _accept;
                    httpWebRequest.ContentType = _contentType;


                    using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        if (httpResponse != null)
                        {

                            using (Stream stream = httpResponse.GetResponseStream())
                            {
                                using (StreamReader streamReader = new StreamReader(stream))
                                {
                                    var result = streamReader.ReadToEnd();

                                    foreach (var lead in JToken.Parse(result))
                                    {
                                      
                                        // Skips leads already consumed by earlier calls, which can
                                        // only occur on the first page fetched.
                                        if (position++ < leadsread)
                                        {
                                            continue;
                                        }
                                        if (aIndex >= aRequestSize)
                                        {
                                            return false;
                                        }
                                        // Incremented before the URL check, so a lead without a
                                        // URL is consumed but yields no row.
                                        ++_leadscount;

                                        string popupurl = (string)lead["url"];
                                        string name = (string)lead["primary_identifier"];

                                        JObject contactphones = new JObject();
                                        if (!String.IsNullOrEmpty(popupurl))
                                        {
                                            // Keeps only properties whose name is one of the phone
                                            // keys (exact, case-sensitive match) and whose value
                                            // is not empty.
                                            foreach (JProperty prop in lead["lead_data"])
                                            {                                               
                                                if (_phonekeys.Any(prop.Name.Equals) && !String.IsNullOrEmpty((string)prop))
                                                {
                                                    contactphones.Add(new JProperty(prop.Name, (string)prop));
                                                }
                                            }

                                            aList.Add(ContactRecords(popupurl, name, contactphones));
                                            aIndex += 1;

                                            // Ends only the loop over this page; the while still
                                            // moves to the next page, where the aIndex check
                                            // returns false on the first unread lead.
                                            if (aList.Count >= aRequestSize)
                                            {
                                                break;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        else
                        {
                            // Marks the datasource as failed and stops the import for this
                            // request.
                            FireLogEvent(TDatasourceLogLevelEnum.llWarning, "No response data found.");
                            Failed = true;
                            return false;
                        }
                    }

                    ++_pagenumber;
                }             
              
            }
            catch (Exception E)
            {
                // Any HTTP, parse or cast error during paging is logged, the datasource is marked
                // failed and reading stops.
                FireLogEvent(TDatasourceLogLevelEnum.llError, string.Format("Exception in AddDatasourceRowsContacts: {0}", E.Message));

                Failed = true;
                return false;
            }

            return true;
        }


        protected string[] ContactRecords(string aUrl, string aName, JObject aPhones)
        {

            // The layout matches CreateDatasourceFields: index 0 is the name, index 1 is the URL,
            // and index j+2 is _phonekeys[j].
            var records = new string[_phonekeys.Count+2];

            if (String.IsNullOrEmpty(aName))
            {
                records[0] = "";
            }
            else
            {
                records[0] = aName;
            }
            records[1] = aUrl;

            for (int j = 0; j < _phonekeys.Count; ++j)
            {

                int ph = j + 2;

                // If several entries match a key, the last one wins; a key with no match becomes
                // "" below, so the array never holds null.
                foreach (var phone in aPhones)
                {
                    if (_phonekeys[j] == phone.Key)
                    {
                       
                            records[ph] = (string)phone.Value;
                        
                    }
                }

                if (records[ph] == null)
                {
                    records[ph] = "";
                }
               
            }




            return records;
        }



        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // Parses the settings as generic JSON first, so malformed text throws before the base
            // class is initialized.
            JsonConvert.DeserializeObject<JToken>(aJsonDatasourceSettings);
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            _settings = JsonConvert.DeserializeObject<TMyPhonerDatasourceSettings>(aJsonDatasourceSettings);
            // Deserializing the JSON literal null yields null here.
            if (_settings == null)
            {
                throw new ArgumentException("Invalid settings.");
            }
            if (!_settings.ServerUrl.EndsWith("/"))
            {
                _settings.ServerUrl = _settings.ServerUrl + "/";
            }

            // Lists and phone keys are loaded eagerly so that field creation and GetTotal have
            // data without waiting for the first row request.
            if (_totallistsandcount == null)
            {
                ViewAllLists();
            }
            if (_phonekeys == null)
            {
                GetColumnNames();
            }



        }

        protected override int? GetTotal()
        {
            // _total is only filled as a side effect of ViewAllLists.
            if(_totallistsandcount == null)
            {
                ViewAllLists();
            }
            return _total;
        }

        /// <summary>
        /// Needs _totallistsandcount to be loaded and sends one request per list.
        /// </summary>
        protected List<String> GetColumnNames()
        {

            List<String> keys = new List<String>();

            foreach (var list in _totallistsandcount)
            {

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_settings.ServerUrl + "api/v2/lists/" + list.Key + "/columns");
                httpWebRequest.Headers.Add("Authorization: Token " + _settings.APIKey);
                httpWebRequest.Accept = _accept;
                httpWebRequest.ContentType = _contentType;


                using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpResponse != null)
                    {

                        using (Stream stream = httpResponse.GetResponseStream())
                        {
                            using (StreamReader streamReader = new StreamReader(stream))
                            {
                                var result = streamReader.ReadToEnd();

                                foreach (var column in JToken.Parse(result))
                                {

                                    // Only columns whose input_type is "tel" become phone fields.
                                    if ((string)column["input_type"] == "tel")
                                    {
              
                                        keys.Add((string)column["key"]);
                                    }

                                }
                            }
                        }
                    }
                }

            }

            // Distinct keeps the first occurrence of each key, so a column shared by several lists
            // yields a single field, ordered by the first list that has it.
            _phonekeys = keys.Distinct().ToList();

            return _phonekeys;
        }


    }
}
