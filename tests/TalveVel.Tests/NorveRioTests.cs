/*
 * Tests for the norveRio helpers: encryption round trips, HTTP requests with fail-over between
 * domains, GPT partition parsing and rewriting, and INI parsing. The HTTP tests run a local
 * HttpListener that echoes the request back, so the client's body and headers can be checked in
 * the reply. The GPT tests build a small disk image in memory and pass read and write callbacks
 * that copy bytes in and out of that array.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using norveRio;
using Xunit;

namespace TalveVel.Tests
{
    public class NorveRioTests
    {
        [Fact]
        public void EncDecRoundTripsListAnswersAndFormValues()
        {
            var encDec = new wEncDec(1234);
            var body = encDec.encryptAndCompressUTF8("[{\"_id\":\"가\"}]", "pw");
            Assert.Equal("[{\"_id\":\"가\"}]", encDec.decompressAndDecryptUTF8(body, "pw"));
            // With the wrong password the result is null rather than an exception.
            Assert.Null(encDec.decompressAndDecrypt(body, "other"));

            var hex = encDec.encrypt("admin", "pw");
            Assert.Matches("^[0-9A-F]+$", hex);
            Assert.Equal("admin", encDec.decrypt(hex, "pw"));
        }

        private static (HttpListener, string) listen(HttpStatusCode status, string body)
        {
            // Ports start at 20000 plus an offset taken from the process id and go up until one
            // starts, so test runs at the same time rarely clash.
            for (var port = 20000 + Environment.ProcessId % 1000; ; port++)
            {
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try { listener.Start(); } catch (HttpListenerException) { continue; }
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        var request = new StreamReader(context.Request.InputStream).ReadToEnd();
                        context.Response.StatusCode = (int)status;
                        // The reply is the fixed body, then the request body, then the __auth
                        // header, joined by bars, so one string shows everything the client sent.
                        var bytes = Encoding.UTF8.GetBytes(body + "|" + request + "|" + context.Request.Headers["__auth"]);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
                // The address has no scheme; the request call takes "http" as a separate argument.
                return (listener, $"127.0.0.1:{port}");
            }
        }

        [Fact]
        public async Task HttpRequestFailsOverToTheNextDomain()
        {
            var (listener, live) = listen(HttpStatusCode.OK, "ok");
            using (listener)
            {
                // Port 1 on loopback has no listener, so the request must fail there and go on to
                // the second domain.
                var domainSet = new wDomainSet("127.0.0.1:1", live);
                var context = new wHttpClientContext { requestContent = "auth=x", requestTimeout = 5000 };
                context.addRequestHeader("__auth", "A1");
                await wHttpClient.request("http", domainSet, "/Manager/StoreGetList", null, context);
                Assert.Equal(HttpStatusCode.OK, context.responseStatusCode);
                Assert.Equal("ok|auth=x|A1", Encoding.UTF8.GetString(context.responseContentBytes));
                // lastDomain records the domain that answered.
                Assert.Equal(live, domainSet.lastDomain);
            }
        }

        [Fact]
        public async Task HttpRequestStopsAtAnAcceptedStatusAndNeverThrows()
        {
            var (listener, live) = listen(HttpStatusCode.Conflict, "");
            using (listener)
            {
                // A 409 counts as accepted through the predicate, so the client stops there
                // instead of treating it as a failure.
                var context = await wHttpClient.request("http", new wDomainSet(live), "/Manager/ManagerRegister",
                    i => i == HttpStatusCode.OK || i == HttpStatusCode.Conflict, new wHttpClientContext { requestContent = new byte[] { 1 } });
                Assert.Equal(HttpStatusCode.Conflict, context.responseStatusCode);
            }
            // An address that cannot be reached still returns a context; the failure shows only in
            // its status code.
            var dead = await wHttpClient.request("http", new wDomainSet("127.0.0.1:1"), "/x", null, new wHttpClientContext { requestTimeout = 2000 });
            Assert.NotEqual(HttpStatusCode.OK, dead.responseStatusCode);
        }

        private static byte[] gptImage(byte[] partitionGuid)
        {
            const int block = 512;
            var image = new byte[block * 64];
            // protective MBR
            image[0x1BE + 4] = 0xEE;
            // Protective MBR entry: it starts at LBA 1 and covers 63 blocks, the rest of the
            // 64-block image.
            BitConverter.GetBytes(1u).CopyTo(image, 0x1BE + 8);
            BitConverter.GetBytes(63u).CopyTo(image, 0x1BE + 12);
            image[510] = 0x55; image[511] = 0xAA;
            // one entry at LBA 2
            var entry = block * 2;
            // A nonzero type GUID marks this entry as used, so the parser lists exactly one
            // partition.
            image[entry] = 0xAF;
            partitionGuid.CopyTo(image, entry + 16);
            BitConverter.GetBytes(34UL).CopyTo(image, entry + 32);
            // The first LBA is 34 and the last is 60, both inclusive, so the partition has 60 - 34
            // + 1 = 27 blocks.
            BitConverter.GetBytes(60UL).CopyTo(image, entry + 40);
            Encoding.Unicode.GetBytes("data").CopyTo(image, entry + 56);
            // header at LBA 1, mirrored at the same LBA so setGptPartitionId patches one copy
            var header = block;
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(image, header);
            BitConverter.GetBytes(0x00010000u).CopyTo(image, header + 8);
            BitConverter.GetBytes(92u).CopyTo(image, header + 12);
            BitConverter.GetBytes(1UL).CopyTo(image, header + 24);
            BitConverter.GetBytes(1UL).CopyTo(image, header + 32);
            // Entries begin at LBA 2, with 128 entries of 128 bytes each.
            BitConverter.GetBytes(2UL).CopyTo(image, header + 72);
            BitConverter.GetBytes(128u).CopyTo(image, header + 80);
            BitConverter.GetBytes(128u).CopyTo(image, header + 84);
            // The entry-array CRC must be set before the header CRC, because the header CRC covers
            // the field at offset 88.
            BitConverter.GetBytes(wCrc.get(image, entry, 128 * 128, wCrc.Type.CRC32)).CopyTo(image, header + 88);
            // The header CRC field is still zero at this point, as the CRC-32 over the 92-byte
            // header needs.
            BitConverter.GetBytes(wCrc.get(image, header, 92, wCrc.Type.CRC32)).CopyTo(image, header + 16);
            return image;
        }

        private static wDiskPartition parse(byte[] image)
        {
            var partition = new wDiskPartition();
            // The read callback copies from the in-memory image and returns null for success;
            // parse also returns null when it succeeds.
            var result = partition.parse("mem", 512, (ulong)image.Length, (offset, buffer, size, arg) =>
            {
                Array.Copy(image, (long)offset, buffer, 0, size);
                return null;
            });
            Assert.Null(result);
            return partition;
        }

        [Fact]
        public void GptIsParsedAndItsPartitionIdRewrittenWithValidChecksums()
        {
            // The standard CRC-32 check value for "123456789" shows that wCrc uses the same
            // polynomial as GPT.
            Assert.Equal(0xCBF43926u, wCrc.get(Encoding.ASCII.GetBytes("123456789"), 0, 9, wCrc.Type.CRC32));

            var image = gptImage(Enumerable.Repeat((byte)0x11, 16).ToArray());
            var partition = parse(image);
            Assert.Equal(wDiskPartition.Type.GPT, partition.partitionType);
            var entry = Assert.Single(partition.gptPartitionTableEntries);
            Assert.Equal(27UL, entry.blockCount);
            Assert.Equal("data", entry.partitionNameStr);

            var newId = Enumerable.Repeat((byte)0x22, 16).ToArray();
            Assert.Null(partition.setGptPartitionId(0, newId,
                (offset, buffer, size, arg) => { Array.Copy(image, (long)offset, buffer, 0, size); return null; },
                (offset, buffer, size, arg) => { Array.Copy(buffer, 0, image, (long)offset, size); return null; }));
            // Parsing the patched image again must pass the checksum checks and give the new
            // partition GUID.
            Assert.Equal(newId, Assert.Single(parse(image).gptPartitionTableEntries).uniquePartitionGUID);
        }

        [Fact]
        public void IniParserJoinsContinuedInfLines()
        {
            var path = Path.GetTempFileName();
            // The backslash continues the FileA line, so "a," and "b" join and the comment after b
            // is dropped; key is set twice under [Other].
            File.WriteAllText(path, "; comment\n[Files]\nFileA=a,\\\n  b ; tail\n[Other]\nkey = 1\nkey = 2\n");
            try
            {
                var sections = wIniParser.parse(path, true);
                // Section and key lookups ignore case, so names from the file are found in
                // lowercase.
                Assert.Equal("a,b", sections["files"].getFirst("filea"));
                // Repeated keys are not overwritten: both values are kept in order under one key.
                Assert.Equal(2, sections["Other"].keyValues["KEY"].Count);
            }
            finally { File.Delete(path); }
        }
    }
}
