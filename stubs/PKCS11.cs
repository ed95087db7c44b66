// Stand-in for the eToken PKCS#11 driver (eToken.PKCS11). No token device is here: the caller plugs
// tokens in through Tokens, each with its user PIN and the objects it stores. The constants carry
// their PKCS#11 values.
using System.Collections.Generic;
using System.Linq;

namespace eToken
{
    public static class PKCS11
    {
        /// <summary>The tokens plugged in, one slot each.</summary>
        public static List<Slot> Tokens { get; } = new List<Slot>();

        public static void Initialize(string library)
        {
        }

        public static Slot[] GetSlotList(bool tokenPresent)
        {
            return Tokens.ToArray();
        }

        public static Session OpenSession(Slot slot, int flags)
        {
            return new Session(slot);
        }

        public class Slot
        {
            public string UserPin { get; set; }
            public List<Object> Objects { get; } = new List<Object>();
        }

        public class Session
        {
            private readonly Slot _slot;

            internal Session(Slot slot)
            {
                _slot = slot;
            }

            public int Login(int userType, string pin)
            {
                // userType is ignored and a wrong pin always gives PIN_INCORRECT; a PKCS#11 token
                // also checks the user type and can lock the pin after failed logins.
                return pin == _slot.UserPin ? CKR.OK : CKR.PIN_INCORRECT;
            }

            public Object[] FindObjects(params Attribute[] template)
            {
                // Every matching object is found even without a Login, unlike PKCS#11, where
                // private objects need a user login.
                return _slot.Objects.Where(o => template.All(a => Equals(o.Get(this, a.Type), a.Value))).ToArray();
            }

            public void Logout()
            {
            }

            public void Close()
            {
            }
        }

        public class Object
        {
            public Dictionary<int, object> Attributes { get; } = new Dictionary<int, object>();

            public object Get(Session session, int type)
            {
                object value;
                return Attributes.TryGetValue(type, out value) ? value : null;
            }
        }

        public class Attribute
        {
            public Attribute(int type, object value)
            {
                Type = type;
                Value = value;
            }

            public int Type { get; private set; }
            public object Value { get; private set; }
        }

        public static class CKA
        {
            public const int CLASS = 0x0000;
            public const int TOKEN = 0x0001;
            public const int VALUE = 0x0011;
        }

        public static class CKF
        {
            public const int RW_SESSION = 0x0002;
            public const int SERIAL_SESSION = 0x0004;
        }

        public static class CKU
        {
            public const int USER = 1;
        }

        public static class CKR
        {
            public const int OK = 0x0000;
            public const int PIN_INCORRECT = 0x00A0;
            public const int PIN_INVALID = 0x00A1;
            public const int PIN_EXPIRED = 0x00A3;
            public const int PIN_LOCKED = 0x00A4;
        }
    }
}
