/*
 * Serializes and parses models through the LanroZaJson context and checks the exact wire shapes:
 * property names, enum spellings, date format, and which nulls appear. DriveNodeType is strict and
 * DriveErrorCode is lenient, so unknown values are handled differently and are tested side by
 * side.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanroZa.Core.Models;
using Xunit;

namespace LanroZa.Tests.Core;

/// <summary>The JSON the server sees and sends, through the generated <see cref="LanroZaJson"/> context.</summary>
public sealed class WireFormatTests
{
    [Fact]
    public void NodeIsWrittenCamelCaseWithWireEnumsAndUtcMillisecondDates()
    {
        var node = new DriveNode
        {
            Id = "n1",
            Type = DriveNodeType.Folder,
            Name = "Docs",
            // 12:00:00.1234567 at +02:00 goes out as 10:00:00.123Z.
            CreatedAt = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.FromHours(2)).AddTicks(1234567),
            UpdatedAt = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero),
        };

        // The JSON is parsed into a JsonObject so each property can be read, or its absence
        // checked, by its wire name.
        var json = JsonNode.Parse(JsonSerializer.Serialize(node, LanroZaJson.Default.DriveNode))!.AsObject();

        Assert.Equal("n1", (string?)json["id"]);
        Assert.Equal("folder", (string?)json["type"]);
        // Ticks below a millisecond are dropped: 1,234,567 ticks is 0.1234567 s, written as .123.
        Assert.Equal("2025-03-01T10:00:00.123Z", (string?)json["createdAt"]);
        Assert.Equal("2025-03-01T10:00:00.000Z", (string?)json["updatedAt"]);
        // The node's own nullable fields are always present, null or not.
        Assert.True(json.ContainsKey("parentId"));
        Assert.Null(json["parentId"]);
        Assert.True(json.ContainsKey("trashedAt"));
        Assert.DoesNotContain(json, p => p.Key is "isFolder" or "isGone" or "displayName");

        var back = JsonSerializer.Deserialize("""
            {"id":"n2","parentId":"n1","type":"file","name":"a.txt","size":3,"createdAt":"2025-03-01T12:00:00.5+02:00","updatedAt":"2025-03-01T10:00:00Z","seq":7}
            """, LanroZaJson.Default.DriveNode)!;
        Assert.Equal(DriveNodeType.File, back.Type);
        // 12:00:00.5 at +02:00 reads back as the same instant, 10:00:00.500 UTC.
        Assert.Equal(new DateTimeOffset(2025, 3, 1, 10, 0, 0, 500, TimeSpan.Zero), back.CreatedAt);
        Assert.Equal(7, back.Seq);

        // DriveNodeType has no Unknown: an unknown wire name fails loudly, and so does a number.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize("""{"id":"x","type":"link"}""", LanroZaJson.Default.DriveNode));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize("""{"id":"x","type":1}""", LanroZaJson.Default.DriveNode));
    }

    [Fact]
    public void NullsAreOmittedAndLowerCaseEnumsReadBack()
    {
        var bundle = new KeyBundle
        {
            State = KeyState.Migrating,
            RecoveryWrap = "rw",
            OwnerProofHash = "oph",
            DropPublicKey = "dpk",
            DropPrivateWrap = "dpw",
        };

        var json = JsonSerializer.Serialize(bundle, LanroZaJson.Default.KeyBundle);

        // keyVersion is written as 1 though it was never set. Unset properties that are null are
        // left out.
        Assert.Equal("""{"state":"migrating","keyVersion":1,"recoveryWrap":"rw","ownerProofHash":"oph","dropPublicKey":"dpk","dropPrivateWrap":"dpw"}""", json);
        var back = JsonSerializer.Deserialize(json.Replace("migrating", "enabled"), LanroZaJson.Default.KeyBundle)!;
        // Record equality compares every property, so this shows all fields survived the round
        // trip.
        Assert.Equal(bundle with { State = KeyState.Enabled }, back);

        var error = JsonSerializer.Deserialize("""{"code":"NAME_CONFLICT","message":"taken"}""", LanroZaJson.Default.ApiErrorBody)!;
        // With Message and RemainingToday unset, only code is written.
        Assert.Equal("{\"code\":\"X\"}", JsonSerializer.Serialize(new ApiErrorBody { Code = "X" }, LanroZaJson.Default.ApiErrorBody));
        Assert.Null(error.RemainingToday);
        // Code stays a plain string on the body and is mapped to the enum afterwards by FromWire.
        Assert.Equal(DriveErrorCode.NameConflict, WireEnumConverter<DriveErrorCode>.FromWire(error.Code));
    }

    [Fact]
    public void ErrorCodesUseUpperSnakeNamesAndUnknownCodesFallBack()
    {
        // PascalCase names map to upper snake case, with E2E kept together as one word.
        Assert.Equal("PAIRING_RATE_LIMITED", WireEnumConverter<DriveErrorCode>.ToWire(DriveErrorCode.PairingRateLimited));
        Assert.Equal("E2E_NOT_ENABLED", WireEnumConverter<DriveErrorCode>.ToWire(DriveErrorCode.E2ENotEnabled));
        Assert.Equal(DriveErrorCode.QuotaExceeded, WireEnumConverter<DriveErrorCode>.FromWire("QUOTA_EXCEEDED"));
        // A code this build doesn't know, or one in another case, is Unknown rather than a throw.
        Assert.Equal(DriveErrorCode.Unknown, WireEnumConverter<DriveErrorCode>.FromWire("SOMETHING_NEW"));
        Assert.Equal(DriveErrorCode.Unknown, WireEnumConverter<DriveErrorCode>.FromWire("name_conflict"));
        // Unknown is never written.
        Assert.Null(WireEnumConverter<DriveErrorCode>.ToWire(DriveErrorCode.Unknown));
    }
}
