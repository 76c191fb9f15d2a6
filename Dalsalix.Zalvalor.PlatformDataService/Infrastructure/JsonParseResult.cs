/*
 * Holds what a JSON parse yields: a success flag, error messages, the deserialized object and its
 * runtime type, the same object as EntityBase, and, for updates, the raw top-level property map.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using System;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class JsonParseResult
    {
        public JsonParseResult()
        {
            Success = false;
            // Starts empty, so parsers can append messages without a null check.
            ErrorMessages = new List<string>();
        }

        public EntityBase BaseEntity { get; set; }

        public Dictionary<string, object> Changes { get; set; }

        public List<string> ErrorMessages { get; set; }

        public object PrimaryEntity { get; set; }

        public Type PrimaryEntityType { get; set; }

        public bool Success { get; set; }
    }

    public class JsonParseResultList
    {
        List<JsonParseResult> ResultList { get; set; }

        public JsonParseResultList()
        {

        }
    }
}
