/*
 * xUnit tests that call Integracao end to end. Each test writes bytes to a file in a fresh
 * temporary folder through CriarArquivo and uploads it. It then checks the returned fields and
 * compares the stored bytes, read back through getArquivo or the signed URL. Ler drains a stream
 * into an array so byte arrays can be compared. Each upload gets its own key, so the tests do not
 * depend on each other's objects.
 */
using System;
using System.IO;
using System.Net;
using Amazon.S3;
using IntegracaoAmazon;
using Xunit;

namespace IntegracaoAmazon.Tests
{
    // Runs against the S3 stand-in: node stubs/s3rver.js dotnet test tests
    public class IntegracaoTests
    {
        static string CriarArquivo(string nome, byte[] conteudo)
        {
            // The GUID folder keeps files with the same name from different tests apart.
            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(pasta);
            string caminho = Path.Combine(pasta, nome);
            File.WriteAllBytes(caminho, conteudo);
            return caminho;
        }

        static byte[] Ler(Stream stream)
        {
            using (var memoria = new MemoryStream())
            {
                stream.CopyTo(memoria);
                return memoria.ToArray();
            }
        }

        [Fact]
        public void EnviarArquivoPorCaminhoDevolveChaveNomeELinkAssinado()
        {
            byte[] conteudo = { 1, 2, 3, 4, 5 };
            // The assertions below expect the key to parse as a GUID and Arquivo to keep only the
            // text after the last backslash. For example, "pasta\\foto.jpg" gives "foto.jpg".
            ObjetoCriado objetoCriado = Integracao.enviarArquivo(CriarArquivo("pasta\\foto.jpg", conteudo));

            Assert.Null(objetoCriado.Erro);
            Assert.True(Guid.TryParse(objetoCriado.Chave, out _));
            Assert.Equal("foto.jpg", objetoCriado.Arquivo);
            Assert.Contains("/imgexemplo/" + objetoCriado.Chave + "?", objetoCriado.URLPublica);
            using (var cliente = new WebClient())
            {
                // The scheme is swapped to http before the download, and the fetched bytes must
                // equal the uploaded ones.
                Assert.Equal(conteudo, cliente.DownloadData(objetoCriado.URLPublica.Replace("https://", "http://")));
            }
        }

        [Fact]
        public void EnviarArquivoPorFileStreamGuardaOsBytesSemNome()
        {
            byte[] conteudo = { 9, 8, 7 };
            ObjetoCriado objetoCriado;
            using (FileStream fileStream = File.OpenRead(CriarArquivo("stream.bin", conteudo)))
            {
                objetoCriado = Integracao.enviarArquivo(fileStream);
            }

            Assert.Null(objetoCriado.Erro);
            // No name is passed with a stream upload, and the test expects Arquivo to be empty.
            Assert.Equal("", objetoCriado.Arquivo);
            Assert.Equal(conteudo, Ler(Integracao.getArquivo(objetoCriado.Chave)));
        }

        [Fact]
        public void GetArquivoDevolveOConteudoDesdeOInicioOuFalhaParaChaveDesconhecida()
        {
            byte[] conteudo = { 10, 20, 30, 40 };
            string chave = Integracao.enviarArquivo(CriarArquivo("ler.txt", conteudo)).Chave;

            Stream stream = Integracao.getArquivo(chave);
            // The returned stream must start at position 0, so callers can read it without
            // seeking.
            Assert.Equal(0, stream.Position);
            Assert.Equal(conteudo, Ler(stream));
            // An unknown key must raise a plain Exception carrying this exact message.
            Exception erro = Assert.Throws<Exception>(() => Integracao.getArquivo(Guid.NewGuid().ToString()));
            Assert.Equal("Arquivo não encontrado", erro.Message);
        }

        [Fact]
        public void RemoverArquivoApagaOObjeto()
        {
            string chave = Integracao.enviarArquivo(CriarArquivo("remover.txt", new byte[] { 1 })).Chave;
            // This read proves the object exists, so the later throw comes from the removal.
            Integracao.getArquivo(chave);

            Integracao.removerArquivo(chave);

            Assert.Throws<Exception>(() => Integracao.getArquivo(chave));
            // A key longer than S3's 1024 bytes is refused, and the refusal reaches the caller.
            Assert.Throws<AmazonS3Exception>(() => Integracao.removerArquivo(new string('a', 1025)));
        }
    }
}
