using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace SimpleJSON
{
    /// <summary>
    /// The key/value pairs of one request, kept in the order added; AppData.POST sends them as form
    /// fields.
    /// </summary>
    public class JSONStr : IEnumerable<KeyValuePair<string, string>>
    {
        private List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

        public void Add(string key, string value)
        {
            pairs.Add(new KeyValuePair<string, string>(key, value));
        }

        //用于日志：k=v&k=v
        public string ToUrlPar()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> tmpPair in pairs)
            {
                if (sb.Length > 0)
                {
                    sb.Append("&");
                }
                sb.Append(tmpPair.Key + "=" + tmpPair.Value);
            }
            return sb.ToString();
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
