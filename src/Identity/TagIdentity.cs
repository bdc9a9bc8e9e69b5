/*
 * Wraps one tag identifier string and parses it on demand into a Sgtin96Tag, caching it for later
 * product code requests.
 */
namespace Identity
{
    internal class TagIdentity
    {
        private Sgtin96.Sgtin96Tag tag;
        private string epc;

        internal string Epc()
        {
            return epc;
        }

        private void SetEpc(string value)
        {
            epc = value;
        }

        internal bool IsValid()
        {
            // 24 hex characters are the 12 bytes a 96-bit tag needs.
            if (string.IsNullOrEmpty(this.Epc()) || (this.Epc().Length != 24))
            {
                return false;
            }

            return this.ProductCode() != null;
        }

        internal string ProductCode()
        {
            if (tag != null)
            {
                return tag.ProductCode;
            }

            // A failed parse leaves tag null, so each later call parses again and returns null
            // again.
            tag = this.TryParseTag();

            return tag != null ? tag.ProductCode : null;
        }

        internal TagIdentity(string externalidentifier_)
        {
            SetEpc(externalidentifier_);
        }

        private Sgtin96.Sgtin96Tag TryParseTag()
        {
            try
            {
                // Any failure is turned into null, including a cast failure if ParseTag returns
                // another ProductKey type.
                return (Sgtin96.Sgtin96Tag) Processes.ProductKey.ParseTag(this.Epc());
            }
            catch
            {
                return null;
            }
        }
    }
}
