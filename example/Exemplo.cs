/*
 * For each command-line path, uploads the file, prints the result, reads the object back by its
 * key, removes it and shows the error a second read raises. For the first path only, it also
 * uploads the same file again from an open FileStream. Mostrar prints either the error or the
 * name, key and public URL.
 */
using System;
using System.IO;
using IntegracaoAmazon;

namespace Exemplo
{
    class Programa
    {
        static void Main(string[] arquivos)
        {
            for (int i = 0; i < arquivos.Length; i++)
            {
                ObjetoCriado objetoCriado = Integracao.enviarArquivo(arquivos[i]);
                Mostrar(objetoCriado);
                // The read, removal and re-read below all need the key from a successful upload,
                // so a failed upload skips them.
                if (objetoCriado.Erro != null)
                {
                    continue;
                }
                using (Stream conteudo = Integracao.getArquivo(objetoCriado.Chave))
                {
                    Console.WriteLine("Bytes lidos: " + conteudo.Length);
                }
                Integracao.removerArquivo(objetoCriado.Chave);
                // The object was just removed, so this read is expected to throw, and its message
                // is printed.
                try
                {
                    Integracao.getArquivo(objetoCriado.Chave);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Depois de removido: " + e.Message);
                }
                // The object created by this stream upload is printed but not removed.
                if (i == 0)
                {
                    using (FileStream fileStream = File.OpenRead(arquivos[i]))
                    {
                        Mostrar(Integracao.enviarArquivo(fileStream));
                    }
                }
            }
        }

        static void Mostrar(ObjetoCriado objetoCriado)
        {
            // Returns early so an error result never prints its name, key or URL lines.
            if (objetoCriado.Erro != null)
            {
                Console.WriteLine("Erro: " + objetoCriado.Erro);
                return;
            }
            Console.WriteLine("Arquivo: " + objetoCriado.Arquivo);
            Console.WriteLine("Chave: " + objetoCriado.Chave);
            Console.WriteLine("URLPublica: " + objetoCriado.URLPublica);
        }
    }
}
