/*
 * Holds a note's Id and Version strings, with no JSON attributes.
 */
using System;
using Newtonsoft.Json;

namespace Obritia.Models.NetworkModels
{
    public class GetNoteMetadataModel
    {
        public string Id { get; set; }

        public string Version { get; set; }
    }
}
