/*
 * Holds the one dictionary from user name to delivery path that every MessageServer shares,
 * created lazily by the first GetInstance call.
 */
using System.Collections.Generic;

namespace Ixvonix.MessageService
{
    public class RegisterList
    {
        private static RegisterList instance;

        private Dictionary<string, string> dicR;

        /// <summary>
        /// MessageServer locks the RegisterList object itself, not this dictionary, around reads
        /// and writes.
        /// </summary>
        public Dictionary<string, string> DicR
        {
            get { return dicR; }
            set { dicR = value; }
        }

        private RegisterList()
        {
            dicR = new Dictionary<string, string>();
        }

        public static RegisterList GetInstance()
        {
            if (instance == null)
            {
                instance = new RegisterList();
            }
            return instance;
        }
    }
}
