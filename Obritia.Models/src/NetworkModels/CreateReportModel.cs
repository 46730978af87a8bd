/*
 * Report payload of type, date and data strings, with no JSON name mapping.
 */
using System;
using Newtonsoft.Json;

namespace Obritia.Models.NetworkModels
{
    public class CreateReportModel
    {
        public string Type { get; set; }
        
        public string Date { get; set; }

        public string Data { get; set; }
    }
}
