/*
 * Checks that JsonConvertion.convertJsonStringToClass reads release JSON with and without a
 * json_version field into the same object, and that text that is not JSON throws.
 */
using Newtonsoft.Json;
using Xunit;

namespace launcherUpdate.Tests
{
    public class JsonConvertionTests
    {
        /// <summary>
        /// One release without its braces, so each test can wrap it with or without a leading
        /// json_version field.
        /// </summary>
        const string Release = "\"compilation_date\": \"2026-08-01 10:00:00\", \"game_id\": 0, \"game\": \"launcher\", \"release\": \"1.0.0\", " +
            "\"release_exe\": \"g_launcher.exe\", \"release_size\": \"1048576\", \"big_file_part_size\": 0, " +
            "\"release_files\": [{\"from\": \"http://127.0.0.1/a\", \"to\": \"/a\", \"size\": 10, \"lastmod\": \"2026-08-01\", \"incremental\": false}], " +
            "\"release_uncommon\": {\"b64\": {\"files\": [{\"from\": \"http://127.0.0.1/b\", \"to\": \"/bin/b\", \"size\": 5, \"lastmod\": \"2026-08-01\", \"incremental\": true}]}}";

        [Fact]
        public void BothLayoutsReadToTheSameRelease()
        {
            int retriesCurrent = 0, retriesOld = 0;
            string dateCurrent = "", dateOld = "";

            GameJsonClass current = JsonConvertion.convertJsonStringToClass("{\"json_version\": \"1.0\", " + Release + "}", "1.0", ref retriesCurrent, ref dateCurrent);
            GameJsonClass old = JsonConvertion.convertJsonStringToClass("{" + Release + "}", "1.0", ref retriesOld, ref dateOld);

            // Comparing the serialized forms checks every field at once; the asserts after it add
            // that the old layout gets json_version 1.0 and keeps the nested b64 file, the retry
            // counter goes from 0 to 1 only for it, and the date receives its compilation_date.
            Assert.Equal(JsonConvert.SerializeObject(current), JsonConvert.SerializeObject(old));
            Assert.Equal("1.0", old.json_version);
            Assert.Equal("/bin/b", old.release_uncommon.b64.files[0].to);
            Assert.Equal(new[] { 0, 1 }, new[] { retriesCurrent, retriesOld });
            Assert.Equal("2026-08-01 10:00:00", dateOld);
        }

        [Fact]
        public void TextThatIsNoJsonThrows()
        {
            int retries = 0;
            string date = "";

            // ThrowsAny also accepts subclasses of JsonException, such as the reader's parse
            // error.
            Assert.ThrowsAny<JsonException>(() => JsonConvertion.convertJsonStringToClass("<html>Not found</html>", "1.0", ref retries, ref date));
        }
    }
}
