/*
 * Tests the offline licence request and LicenseErrors.Describe. The request is a base64 body
 * between dashed marker lines, carrying product, key, machine and client version. Parse must
 * recover it from pasted text and return null for any damaged block. Describe chooses between a
 * known code's text, the server's message and a generic refusal.
 */
using System.Text;
using PrilaRel.Shared.Licensing;
using Xunit;

namespace Vor.Tests.Licensing;

public class OfflineRequestTests
{
    [Fact]
    public void LicenceRequestTextParsesBackEvenWithCrlfAndSurroundingText()
    {
        // The licence file path is a fresh temp name, and the transport has no server address, so
        // nothing is contacted.
        var license = new ProductLicense("vor", "1.0.0", "где-то", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), new HttpLicenseTransport(null), "m1");
        string text = license.OfflineRequestText(" KEY=1 ");
        // Body lines stay within 64 characters; only the lines starting with dashes may be longer.
        Assert.All(text.Split('\n'), line => Assert.True(line.Length <= 64 || line.StartsWith("-----")));
        // Parse finds the block inside surrounding text with CRLF line ends, and the key comes
        // back trimmed.
        var parsed = OfflineRequest.Parse("Письмо:\r\n" + text.Replace("\n", "\r\n") + "Спасибо");
        Assert.NotNull(parsed);
        Assert.Equal(("vor", "KEY=1", "m1", "1.0.0"), (parsed.Product, parsed.Key, parsed.Machine, parsed.ClientVersion));
    }

    [Fact]
    public void MalformedBlocksGiveNull()
    {
        string block = OfflineRequest.Create(new ActivationRequest { Product = "vor", Key = "K", Machine = "m", ClientVersion = "1" });
        string[] lines = block.TrimEnd('\n').Split('\n');
        // Wrap puts any body between the original first and last marker lines.
        string Wrap(string body) => lines[0] + "\n" + body + "\n" + lines[^1] + "\n";

        Assert.Null(OfflineRequest.Parse(""));
        // Each of the following gives null: a body without markers, markers in reverse order, a
        // body that is not base64, a payload with a different header version, and a correct header
        // with no fields.
        Assert.Null(OfflineRequest.Parse(string.Join("\n", lines[1..^1])));
        Assert.Null(OfflineRequest.Parse(lines[^1] + "\n" + lines[0]));
        Assert.Null(OfflineRequest.Parse(Wrap("не*base64!")));
        Assert.Null(OfflineRequest.Parse(Wrap(Convert.ToBase64String(Encoding.UTF8.GetBytes("PRILAREL-REQUEST 2\nproduct=vor\n")))));
        Assert.Null(OfflineRequest.Parse(Wrap(Convert.ToBase64String(Encoding.UTF8.GetBytes("PRILAREL-REQUEST 1")))));
    }

    /// <summary>
    /// A known code gets its own text even when server text is present, and other codes pass the
    /// server's message through. An empty or null message gives the generic refusal. The literal
    /// 'KEY_NOT_FOUND' string is not treated as the KeyNotFound code.
    /// </summary>
    [Theory]
    [InlineData(LicenseErrors.KeyNotFound, "сервер", "Ключ не найден. Проверьте, что он введён без ошибок.")]
    [InlineData(LicenseErrors.BadRequest, "Нет поля key.", "Нет поля key.")]
    [InlineData("new_code", "Новый отказ.", "Новый отказ.")]
    [InlineData(LicenseErrors.BadRequest, "", "Сервер лицензий отклонил запрос.")]
    [InlineData(null, null, "Сервер лицензий отклонил запрос.")]
    [InlineData("KEY_NOT_FOUND", null, "Сервер лицензий отклонил запрос.")]
    public void DescribeFallsBackToServerTextThenGenericText(string? code, string? message, string expected) =>
        Assert.Equal(expected, LicenseErrors.Describe(code!, message!));
}
