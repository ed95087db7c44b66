// Stand-in for the host's PRM business objects (cyviRix.Prm.BusinessObject) and their factories.
// Each object is created in a Neo ObjectContext, which holds it in memory in place of a database row.
// Factories find objects by key, or with the filters "<Property> = {0}" and "<Property> != {0}".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    public abstract class BusinessObject
    {
        protected BusinessObject(ObjectContext context)
        {
            Context = context;
            context.Objects.Add(this);
        }

        public ObjectContext Context { get; private set; }

        protected internal abstract Guid Key { get; }

        public bool IsDBNullValue(string propertyName)
        {
            return GetType().GetProperty(propertyName).GetValue(this) == null;
        }
    }

    public abstract class BusinessObjectFactory<T> where T : BusinessObject
    {
        private readonly ObjectContext _context;

        protected BusinessObjectFactory(ObjectContext context)
        {
            _context = context;
        }

        public T FindObject(Guid uid)
        {
            return _context.Objects.OfType<T>().FirstOrDefault(o => o.Key == uid);
        }

        public List<T> Find(string filter, params object[] values)
        {
            Match match = Regex.Match(filter, @"^\s*(\w+)\s*(!?=)\s*\{0\}\s*$");
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported filter: " + filter);
            }
            PropertyInfo property = typeof(T).GetProperty(match.Groups[1].Value);
            bool equal = match.Groups[2].Value == "=";
            return _context.Objects.OfType<T>().Where(o => Equals(property.GetValue(o), values[0]) == equal).ToList();
        }

        public T FindFirst(string filter, params object[] values)
        {
            return Find(filter, values).FirstOrDefault();
        }
    }

    public class Person
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
    }

    public class UserPRM : BusinessObject
    {
        public UserPRM(ObjectContext context) : base(context)
        {
        }

        public Guid PersonUid { get; set; }
        public string Login { get; set; }
        public string SID { get; set; }
        public Person Person { get; set; }
        protected internal override Guid Key { get { return PersonUid; } }
    }

    public class Provider : BusinessObject
    {
        public Provider(ObjectContext context) : base(context)
        {
        }

        public Guid PersonUid { get; set; }
        protected internal override Guid Key { get { return PersonUid; } }
    }

    public class ProviderEPCS : BusinessObject
    {
        public ProviderEPCS(ObjectContext context) : base(context)
        {
        }

        public bool IsCreated { get; set; }
        public Guid ProviderUid { get; set; }
        public string AuthenticationUserName { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string DEA { get; set; }
        public string DigitalSignatureXML { get; set; }
        protected internal override Guid Key { get { return ProviderUid; } }
    }

    public class RelVisitMedication : BusinessObject
    {
        public RelVisitMedication(ObjectContext context) : base(context)
        {
        }

        public Guid RelVisitMedicationUid { get; set; }
        public Guid PatientUid { get; set; }
        public Guid VisitUid { get; set; }
        public string DrugName { get; set; }
        public string Dose { get; set; }
        public string Quantity { get; set; }
        public string Directions { get; set; }
        public string DigitalSignatureXML { get; set; }
        protected internal override Guid Key { get { return RelVisitMedicationUid; } }
    }

    public class ListUserGroup : BusinessObject
    {
        public ListUserGroup(ObjectContext context) : base(context)
        {
        }

        public Guid ListUserGroupUid { get; set; }
        public List<Guid> MemberUids { get; } = new List<Guid>();
        protected internal override Guid Key { get { return ListUserGroupUid; } }

        public bool HasUserInGroup(Guid personUid)
        {
            return MemberUids.Contains(personUid);
        }
    }

    public class ListProductParameter : BusinessObject
    {
        public ListProductParameter(ObjectContext context) : base(context)
        {
        }

        public Guid ListProductParameterUid { get; set; }
        public string StringValue { get; set; }
        protected internal override Guid Key { get { return ListProductParameterUid; } }
    }

    public static class SystemGuid
    {
        public static readonly Guid USERGROUP_CLINICALADMINISTRATORS = new Guid("5C0B9E3A-6F1D-4C52-9A47-2E8D1B3F7A10");
    }

    public class UserPRMFactory : BusinessObjectFactory<UserPRM>
    {
        public UserPRMFactory(ObjectContext context) : base(context)
        {
        }
    }

    public class ProviderEPCSFactory : BusinessObjectFactory<ProviderEPCS>
    {
        public ProviderEPCSFactory(ObjectContext context) : base(context)
        {
        }
    }

    public class ListUserGroupFactory : BusinessObjectFactory<ListUserGroup>
    {
        public ListUserGroupFactory(ObjectContext context) : base(context)
        {
        }
    }

    public class ListProductParameterFactory : BusinessObjectFactory<ListProductParameter>
    {
        public ListProductParameterFactory(ObjectContext context) : base(context)
        {
        }
    }
}
