// Stand-in for the Windows certificate picker, which Mono does not implement.
// It shows no dialog: it answers as a user who clicks OK at once, with the first
// certificate offered, or with none when none is offered.
namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            if (certificates.Count > 0)
                selected.Add(certificates[0]);
            return selected;
        }
    }
}
