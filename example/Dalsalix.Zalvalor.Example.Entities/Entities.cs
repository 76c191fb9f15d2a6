using System;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.Example.Entities
{
    /// <summary>
    /// The example's entity plug-in: a person, the address it is connected to, and the
    /// denormalized view of the two that a lives-at connection keeps.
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

    public class PersonAddressView : EntityBase
    {
        public string Person_Name { get; set; }
        public string Address_City { get; set; }
    }
}
