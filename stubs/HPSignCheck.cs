// Stand-in for the HPSignCheck of the HP.SUDFClient.Common library, which can't be had here: it
// checks the signature of externally signed packages. This stand-in makes the same check as
// FileValidator.VerifyHPSignature and, when asked, also requires the signer's certificate chain
// to build.
using System;
using System.Security.Cryptography.X509Certificates;

namespace HP.SUDFClient.Common
{
    public static class HPSignCheck
    {
        /// <summary>
        /// True when the file carries an Authenticode signature with a readable signer
        /// certificate (see FileValidator.VerifyHPSignature). With verifyChain set, the signer
        /// certificate's chain must also build, revocation checked online.
        /// </summary>
        public static bool IsValidSignature(string path, bool verifyChain)
        {
            if (!FileValidator.VerifyHPSignature(path))
            {
                return false;
            }

            if (!verifyChain)
            {
                return true;
            }

            try
            {
                using (X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                using (X509Chain chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    return chain.Build(signer);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
