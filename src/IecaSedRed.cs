/*
 * Reads an FDF form-data file into an FDFData holder of field name/value pairs plus one URL, whose
 * PDF bytes are downloaded the first time they are requested.
 */
using Chilkat;

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace sRedCdo
{
    public class FDFParser
    {
        public static FDFData Parse(string FileName)
        {
            RegexOptions Options = RegexOptions.None;

            // A match is either a << /V (value) /T (name) >> pair, with /V before /T, or an /F
            // (url) entry. For example, << /V (42) /T (edad) >> sets Fields[edad] to 42.
            string Pattern = @"<<\s/V\s\((?<Value>.*?)\)\s*/T\s\((?<Name>.*?)\)\s*>>|/F\s\((?<URL>.*?)\)";

            FDFData Datos = new FDFData();

            StreamReader SR = new StreamReader(FileName, Encoding.Default);

            Regex Reg = new Regex(Pattern, Options);

            string Data;

            try
            {
                Data = SR.ReadToEnd();
            }
            finally
            {
                SR.Close();
            }

            foreach (Match M in Reg.Matches(Data))
            {
                if (M.Success)
                {
                    // An /F match fills only the URL group, and the last one in the file wins.
                    if (!string.IsNullOrEmpty(M.Groups["URL"].Value))
                    {
                        Datos.Url = M.Groups["URL"].Value;
                    }
                    else
                    {
                        // A repeated field name keeps its last value, and every backslash is
                        // stripped from the value.
                        Datos.Fields[M.Groups["Name"].Value] = M.Groups["Value"].Value.Replace("\\", "");
                    }
                }
            }

            return Datos;
        }
    }

    public class FDFData
    {
        private Dictionary<string, string> _Fields;
        private string _Url;
        private byte[] _PDF;

        public byte[] PDF
        {
            get
            {
                // The PDF is downloaded from Url once and then cached; assigning PDF beforehand
                // skips the download.
                if (_PDF == null)
                {
                    using (WebClient client = new WebClient())
                    {
                        _PDF = client.DownloadData(this.Url);
                    }
                }
                return _PDF;
            }
            set
            {
                _PDF = value;
            }
        }

        public FDFData()
        {
            _Fields = new Dictionary<string, string>();
            _Url = "";
        }

        public string Url
        {
            get
            {
                return _Url;
            }
            set
            {
                _Url = value; 
            }
        }

        public Dictionary<string, string> Fields
        {
            get
            {
                return _Fields;
            }
            set
            {
                _Fields = value; 
            }
        }
    }
}
