/*
 * Holds the result of an upload in Integracao: file name, key and signed link on success, or only
 * Erro on an S3 upload error.
 */
using Amazon.S3.Transfer;
using Amazon.S3.Model;
using Amazon.S3;
using Amazon;

namespace IntegracaoAmazon
{
    public class ObjetoCriado
    {
        public ObjetoCriado()
        {
        }

        public string Arquivo { get; set; }
        public string Chave { get; set; }
        public string URLPublica { get; set; }
        public string Erro { get; set; }
    }
}
