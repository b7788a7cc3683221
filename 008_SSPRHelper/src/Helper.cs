using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace SSPRHelper {
    public class Helper {

        // The size in bytes of the salt appended to the hash
        private const int SALT_SIZE = 16;
        /// <summary>
        /// A fresh random salt is made on each call, so the same answer gives a different string
        /// every time; check answers with IsSameAnswer.
        /// </summary>
        public static string GetAnswerHash(string szAnswer) {
            return GetAnswerHash(szAnswer, null);
        }
        /// <summary>
        /// Stored form is Base64 of SHA-1 over the text bytes then the salt, followed by the salt
        /// itself. With a 16-byte salt that is 20 + 16 = 36 bytes, or 48 Base64 characters.
        /// </summary>
        public static string GetAnswerHash(string szAnswer, byte[] arrSalt) {

	        // Prepare the text as widechar
	        StreamWriter sw = new StreamWriter(new MemoryStream(), Encoding.Unicode);
	        // The writer emits the UTF-16 byte-order mark before the text, so the hashed bytes are
	        // that mark plus the UTF-16LE text. Anything producing matching hashes has to include
	        // it.
	        sw.Write(szAnswer);
            sw.Flush();
	        sw.BaseStream.Seek(0, SeekOrigin.Begin);

            // Generate  or retrieve salt
            byte[] arrSaltToUse;
            if (arrSalt == null) {

                RandomNumberGenerator rng;

                // Generate an unique salt
                rng = RandomNumberGenerator.Create();
                arrSaltToUse = new byte[SSPRHelper.Helper.SALT_SIZE];
                rng.GetBytes(arrSaltToUse);
            }
            else {
                arrSaltToUse = arrSalt;
            }

            // Generate wchar array
            byte[] arrBytes = new byte[sw.BaseStream.Length];

            // Hash it using SHA-1 CSP
            SHA1 sha = SHA1.Create();
            // Only the first Length bytes are hashed, because GetBuffer can return spare capacity
            // past the data.
            sha.TransformBlock(((MemoryStream)sw.BaseStream).GetBuffer(), 0, (int)sw.BaseStream.Length, arrBytes, 0);
            // The salt is hashed after the text; changing this order changes every stored hash.
            sha.TransformFinalBlock(arrSaltToUse, 0, arrSaltToUse.Length);
            byte[] arrHashedBytes = sha.Hash;

            // Create array for hash + salt
            byte[] arrFinal = new byte[arrHashedBytes.Length + arrSaltToUse.Length];
            Array.Copy(arrHashedBytes, arrFinal, arrHashedBytes.Length);
            // The salt goes after the hash, which is where IsSameAnswer reads it from.
            Array.Copy(arrSaltToUse, 0, arrFinal, arrHashedBytes.Length, arrSaltToUse.Length);

            // Convert the hash/salt to a string
            string szFinalHash = Convert.ToBase64String(arrFinal);

	        return szFinalHash;
        }
        /// <summary>
        /// Takes the last 16 decoded bytes as the salt and rehashes. Non-Base64 input throws
        /// FormatException, and fewer than 16 decoded bytes throws from Array.Copy.
        /// </summary>
        public static bool IsSameAnswer(string szAnswer, string szHash) {
	        byte[] arrHash = Convert.FromBase64String(szHash);
	
	        // Retrieve the salt out of the given hash - assumes it is the back half of the array
            byte[] arrSalt = new byte[SSPRHelper.Helper.SALT_SIZE];
	        Array.Copy(arrHash, arrHash.Length - SSPRHelper.Helper.SALT_SIZE, arrSalt, 0, SSPRHelper.Helper.SALT_SIZE);

	        // Generate the hash off the given string
	        string szHash2 = SSPRHelper.Helper.GetAnswerHash(szAnswer, arrSalt);

            // Compare to the givem answer's stored value
            return szHash2 == szHash;
        }


        /// <summary>
        /// If a word size is greater than the passed maximun allowed, break 
        /// it up into several logical components with dashes
        /// </summary>
        public static string FormatQuestionText(string szQuestion, int nMaxWordLength) {
            // Split words and reconcatenate it
            string[] arrWords = szQuestion.Split(' ');
            for (int i = 0; i < arrWords.Length; i++) {
                // If the word-length is long then insert dashes at maxwordlength intervals
                int nLen = arrWords[i].Length;
                // Expects nMaxWordLength above zero; at zero, j never advances. A word exactly
                // nMaxWordLength long comes out unchanged. With 4, "abcdefghij" becomes
                // "abcd-efgh-ij".
                if (nLen >= nMaxWordLength) {
                    string szResult = "";
                    for (int j = 0; j < nLen; j += nMaxWordLength) {
                        int nDiff = ((j + nMaxWordLength) < nLen) ? nMaxWordLength : (nLen - j);

                        if(j==0)
                            szResult = arrWords[i].Substring(j, nDiff);
                        else
                            szResult += "-" + arrWords[i].Substring(j, nDiff);
                    }
                    arrWords[i] = szResult;
                }
            }

            // Join with one whitespace
            return string.Join(" ", arrWords);
        }
        /// <summary>
        /// Accepts whatever int.Parse takes in the current culture, including a sign and
        /// surrounding whitespace. Null, empty and out-of-range values give false.
        /// </summary>
        public static bool IsNumber(string szText) {
            try {
                int.Parse(szText);
            }
            catch {
                return false;
            }
            return true;
        }
    }
}
