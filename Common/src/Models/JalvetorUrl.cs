namespace Common.Models
{
    public class JalvetorUrl
    {
        private const string jalvetorProtocol = "jalvetor://";
        private const string autoStartTokenParameter = "autostarttoken";
        private const string refererParameter = "referer";

        private string? autoStartToken;
        private string? refererUrl;

        public string? AutoStartToken
        {
            get { return autoStartToken; }
            private set
            {
                autoStartToken = value;
            }
        }

        public string? RefererUrl
        {
            get
            { return refererUrl; }
            private set { refererUrl = value; }
        }

        public JalvetorUrl(string url)
        {
            var parsedParams = ParseKeyValuePairs(url);
            // TryGetValue writes null into the field when the key is absent.
            parsedParams.TryGetValue(autoStartTokenParameter, out autoStartToken);
            parsedParams.TryGetValue(refererParameter, out refererUrl);
        }

        private Dictionary<string, string?> ParseKeyValuePairs(string url)
        {
            Dictionary<string, string?> keyValuePairs = new Dictionary<string, string?>();

            if (url != null && url.StartsWith(jalvetorProtocol))
            {
                string queryString = url.Substring(url.IndexOf('?') + 1);

                if (!String.IsNullOrEmpty(queryString))
                {
                    var queryParams = queryString.Split('&');

                    foreach (var queryParam in queryParams)
                    {
                        // A part with no '=' or with several, such as a=b=c, is skipped. Values
                        // are stored as written, without URL decoding.
                        string[] keyValue = queryParam.Split('=');
                        if (keyValue?.Length == 2)
                        {
                            // Keys are case-sensitive, and a repeated key keeps its last value.
                            keyValuePairs[keyValue[0]] = keyValue[1];
                        }
                    }
                }
            }

            return keyValuePairs;
        }
    }
}
