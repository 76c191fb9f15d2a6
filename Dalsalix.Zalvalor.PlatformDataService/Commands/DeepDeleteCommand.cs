/*
 * Pairs a root entity with a sequence of relations, the inputs of a deep delete request.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class DeepDeleteCommand
    {
        public RootEntity RootEntity { get; set; }
        public IEnumerable<Relation> Relations { get; set; }
    }
}
