using System;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.Example.Entities
{
    /// <summary>
    /// The example's entity plug-in: a person, and the address it is connected to.
    /// </summary>
    public class Person : EntityBase
    {
        public string Name { get; set; }
        public string NameMirror { get; set; }
        public int Age { get; set; }
        public DateTime BirthDate { get; set; }
        public string City { get; set; }
    }

    public class Address : EntityBase
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string OwnerName { get; set; }
    }
}
