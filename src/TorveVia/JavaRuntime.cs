/*
 * Makes sure a Java runtime exists under tools/java, downloading it once if none is found. The
 * archive is streamed to a work folder with its length checked against one fixed size, its SHA-256
 * compared with one fixed digest, then extracted to a staging folder. The expected JDK folder is
 * moved into tools/java. Progress goes from 0 to 95 while downloading, then 97 and 100.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace TorveVia;

public static class JavaRuntime
{
    public static async Task Ensure(LauncherService service,
                                    IProgress<(int, string)> progress,
                                    CancellationToken token)
    {
        var root = Path.Combine(service.ProjectRoot, "tools", "java");
        // Any javaw.exe anywhere under tools/java counts as present, so nothing is downloaded
        // after the first success.
        if (Directory.Exists(root)
            && Directory.GetFiles(root, "javaw.exe", SearchOption.AllDirectories).Length > 0)
            return;
        var work = Path.Combine(service.ProjectRoot, "work", "java-download");
        Directory.CreateDirectory(work);
        var zip = Path.Combine(work, "runtime.zip");
        var stage = Path.Combine(work, "extracted");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            // Headers are read first so the body streams to disk; a missing Content-Length also
            // fails the size check.
            using var response = await http.GetAsync(
                new Uri("https://torvevia.example/downloads/torvevia-java-21-win-x64-v1.zip"),
                HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength != 69588783L)
                throw new InvalidDataException("Неверный размер Java. Повтори запуск.");
            progress.Report((0, "Скачивание Java 21 — только при первом запуске"));
            using (var input = await response.Content.ReadAsStreamAsync(token))
            using (var output = File.Create(zip))
            {
                var buffer = new byte[128 * 1024];
                long total = 0;
                int last = -1;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, token);
                    if (read <= 0)
                        break;
                    total += read;
                    if (total > 69588783)
                        throw new InvalidDataException("Неверный размер Java.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // Reported only when the whole percent changes; halfway through, total*95/size
                    // gives 47.
                    var value = (int)(total * 95 / 69588783);
                    if (value != last)
                    {
                        last = value;
                        progress.Report((value, "Скачивание Java 21 — только при первом запуске"));
                    }
                }
                // A stream that ends short fails here, after the loop.
                if (total != 69588783)
                    throw new IOException("Загрузка Java прервалась. Нажми «Играть» ещё раз.");
            }
            using (var input = File.OpenRead(zip))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token));
                if (!hash.Equals("61a2b847800e13cf72a662c9aba6208d9512ac6923f39c964e982c7bdbf5e3ed", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Java не прошла проверку. Повтори запуск.");
            }

            progress.Report((97, "Распаковка и проверка Java 21"));
            if (Directory.Exists(stage))
                Directory.Delete(stage, true);
            // Staged and checked for the expected JDK folder before tools/java is touched; an
            // existing copy of that folder is then replaced.
            ZipFile.ExtractToDirectory(zip, stage);
            if (!File.Exists(Path.Combine(stage, "jdk-21.0.12.1+1", "bin", "javaw.exe")))
                throw new InvalidDataException("В архиве нет Java 21.");
            Directory.CreateDirectory(root);
            var target = Path.Combine(root, "jdk-21.0.12.1+1");
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            Directory.Move(Path.Combine(stage, "jdk-21.0.12.1+1"), target);
            progress.Report((100, "Java 21 готова"));
        }
        finally
        {
            // The archive and staging folder are removed after success too; only the moved JDK
            // folder stays.
            if (File.Exists(zip))
                File.Delete(zip);
            if (Directory.Exists(stage))
                Directory.Delete(stage, true);
        }
    }
}
