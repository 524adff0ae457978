/*
 * Stores files in one S3 bucket under generated keys and fetches or deletes them by key. Both
 * upload overloads store the content under a fresh GUID key, request a pre-signed link for it and
 * pack the name, key and link into an ObjetoCriado. getArquivo and removerArquivo take a key
 * returned by an upload. The bucket is fixed once, when the type is initialized, from the ENV
 * setting, and every client targets the US West 2 region.
 */
using System;
using Amazon.S3.Transfer;
using Amazon.S3.Model;
using Amazon.S3;
using Amazon;
using System.IO;

namespace IntegracaoAmazon
{
    public static class Integracao
    {
        public static string Version = "2017-08-23";
        /// <summary>
        /// Static field initializers run in textual order, so Env must stay above
        /// existingBucketName; if it moved below, Env would still be null when the bucket is
        /// chosen.
        /// </summary>
        public static string Env = Properties.Settings.Default.ENV;
        /// <summary>
        /// Only the exact, case-sensitive value "PRD" selects the second name; any other value,
        /// including null, selects the first.
        /// </summary>
        static string existingBucketName =
            Env != "PRD" ?
                "imgexemplohom" :
                "imgexemplo";
        private static string chaveAcesso = "<AWS_ACCESS_KEY_ID>";
        private static string chaveSecreta = "<AWS_SECRET_ACCESS_KEY>";

        private static TransferUtility ConfigurarAcesso()
        {
            // Uploads use their own credential pair. Signing, reading and deleting use chaveAcesso
            // and chaveSecreta.
            return new TransferUtility("<AWS_UPLOAD_ACCESS_KEY_ID>", "<AWS_UPLOAD_SECRET_ACCESS_KEY>", RegionEndpoint.USWest2);
        }

        /// <summary>
        /// The signed link carries the permissions of chaveAcesso and chaveSecreta and has a fixed
        /// far-off expiry. On an S3 error it returns an empty string.
        /// </summary>
        private static string GerarURLPublica(string key)
        {
            string url = "";
            Amazon.S3.Model.GetPreSignedUrlRequest request = new Amazon.S3.Model.GetPreSignedUrlRequest
            {
                BucketName = existingBucketName,
                Key = key,
                Expires = new DateTime(2038, 1, 19)
            };
            try
            {
                using (var client = new AmazonS3Client(chaveAcesso, chaveSecreta, RegionEndpoint.USWest2))
                {
                    url = client.GetPreSignedURL(request);
                }
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                // Credential errors get a setup hint and other S3 error codes only log the
                // message; in both cases the method falls through and returns the empty url.
                if (amazonS3Exception.ErrorCode != null &&
                    (amazonS3Exception.ErrorCode.Equals("InvalidAccessKeyId")
                    ||
                    amazonS3Exception.ErrorCode.Equals("InvalidSecurity")))
                {
                    Console.WriteLine("Check the provided AWS Credentials.");
                    Console.WriteLine(
                    "To sign up for service, go to http://aws.amazon.com/s3");
                }
                else
                {
                    Console.WriteLine(
                    "Error occurred. Message:'{0}' when listing objects",
                    amazonS3Exception.Message);
                }
            }
            catch (Exception ex)
            {
                // Other failures are rethrown as a plain Exception carrying the original message
                // text, so the AmazonS3Exception handler in enviarArquivo does not catch them and
                // they reach its caller.
                throw new Exception("Erro ao gerar URL Pública: " + ex.Message);
            }
            return url;
        }
        public static ObjetoCriado enviarArquivo(string filePath)
        {
            try
            {
                // A new GUID on each call keeps keys distinct, so an upload does not overwrite an
                // earlier object, and the same file sent twice is stored twice.
                string key = Guid.NewGuid().ToString();
                using (TransferUtility fileTransferUtility = ConfigurarAcesso())
                {
                    fileTransferUtility.Upload(filePath, existingBucketName, key);
                }

                ObjetoCriado objetoCriado = new ObjetoCriado();
                // Keeps the text after the last backslash, e.g. "C:\fotos\a.jpg" gives "a.jpg"; a
                // path with no backslashes, or with only forward slashes, is kept whole.
                string[] arquivo = filePath.Split('\\');
                objetoCriado.Arquivo = arquivo[arquivo.Length - 1];
                objetoCriado.Chave = key;
                // The upload has already succeeded here, so if signing hits an S3 error the result
                // still has the key, but URLPublica is empty and Erro stays null.
                objetoCriado.URLPublica = GerarURLPublica(key);

                return objetoCriado;
            }
            catch (AmazonS3Exception e)
            {
                Console.WriteLine(e.Message, e.InnerException);
                // Only S3 errors become an error result with just Erro set; others, such as a
                // missing local file, propagate to the caller.
                ObjetoCriado erro = new ObjetoCriado();
                erro.Erro = "Mensagem erro: " + e.Message + " - Exception: " + e.InnerException;
                return erro;
            }
        }

        public static ObjetoCriado enviarArquivo(FileStream fileStream)
        {
            try
            {
                string key = Guid.NewGuid().ToString();
                using (TransferUtility fileTransferUtility = ConfigurarAcesso())
                {
                    fileTransferUtility.Upload(fileStream, existingBucketName, key);
                }

                ObjetoCriado objetoCriado = new ObjetoCriado();
                // A stream carries no file name here, so Arquivo is set empty rather than left
                // null.
                objetoCriado.Arquivo = "";
                objetoCriado.Chave = key;
                objetoCriado.URLPublica = GerarURLPublica(key);

                return objetoCriado;
            }
            catch (AmazonS3Exception e)
            {
                Console.WriteLine(e.Message, e.InnerException);
                ObjetoCriado erro = new ObjetoCriado();
                erro.Erro = "Mensagem erro: " + e.Message + " - Exception: " + e.InnerException;
                return erro;
            }
        }

        public static Stream getArquivo(string chave)
        {
            try
            {
                // The whole object is buffered in memory and the S3 response is disposed before
                // returning, so memory use grows with object size.
                var image = new System.IO.MemoryStream();
                using (var client = new AmazonS3Client(chaveAcesso, chaveSecreta, RegionEndpoint.USWest2))
                {
                    Amazon.S3.Model.GetObjectRequest request = new GetObjectRequest
                    {
                        BucketName = existingBucketName,
                        Key = chave
                    };
                    using (Amazon.S3.Model.GetObjectResponse response = client.GetObject(request))
                    {
                        using (Stream responseStream = response.ResponseStream)
                        {
                            responseStream.CopyTo(image);
                        }
                    }
                }
                // Rewinds after the copy so the caller reads from the first byte; without this,
                // reads would start at the end and return nothing.
                image.Position = 0;
                return image;
            }
            catch (Exception)
            {
                // Every failure, whether a missing key or a credential or network problem, gets
                // the same not-found message, and the original exception is dropped.
                throw new Exception("Arquivo não encontrado");
            }
        }

        public static void removerArquivo(string chave)
        {
            using (var client = new AmazonS3Client(chaveAcesso, chaveSecreta, RegionEndpoint.USWest2))
            {
                Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest
                {
                    BucketName = existingBucketName,
                    Key = chave
                };
                try
                {
                    client.DeleteObject(request);
                }
                catch (AmazonS3Exception e)
                {
                    Console.WriteLine(e.Message, e.InnerException);
                    // The bare throw keeps the original stack after logging, so callers receive
                    // the S3 error itself.
                    throw;
                }
            }
        }
    }
}
