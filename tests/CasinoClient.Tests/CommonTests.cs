/*
 * Unit tests for the client's pure helpers: join payload encoding and decoding, command-line and
 * environment lookup, mapping API responses to results or ApiException, world placement math,
 * player style strings and avatar wearing, and roulette layout hit tests. No fact needs the game
 * service, and none shares state with another beyond process-wide environment variables and Unity
 * objects.
 */
using System.Text;
using Casino.Client.Tables;
using Casino.Client.World;
using Casino.Common;
using Casino.Common.Http;
using Casino.Games.Roulette;
using UnityEngine;
using Xunit;

namespace Casino.Client.Tests;

public class CommonTests
{
    [Fact]
    public void Join_payload_round_trips_and_names_what_is_wrong()
    {
        // Encode puts the casino2: prefix before the ticket, and Decode gives back both the Ok
        // status and the ticket text.
        var payload = JoinPayload.Encode("Ab_9-x");
        Assert.Equal("casino2:Ab_9-x", Encoding.UTF8.GetString(payload));
        Assert.Equal((JoinPayloadStatus.Ok, "Ab_9-x"), (JoinPayload.Decode(payload).Status, JoinPayload.Decode(payload).Ticket));

        JoinPayloadStatus Decode(string text) => JoinPayload.Decode(Encoding.UTF8.GetBytes(text)).Status;
        // The older casino: prefix decodes as OutdatedClient, not Malformed; any other prefix is
        // Malformed.
        Assert.Equal(JoinPayloadStatus.OutdatedClient, Decode("casino:abc"));
        Assert.Equal(JoinPayloadStatus.Malformed, Decode("lobby:abc"));
        // An empty ticket, one with dots and slashes, and one with a non-ASCII letter are all
        // refused, while letters, digits, _ and - pass.
        Assert.Equal(JoinPayloadStatus.Malformed, Decode("casino2:"));
        Assert.Equal(JoinPayloadStatus.Malformed, Decode("casino2:../etc"));
        Assert.Equal(JoinPayloadStatus.Malformed, Decode("casino2:café"));
        // The length limit is inclusive: 128 characters pass and 129 fail.
        Assert.Equal(JoinPayloadStatus.Ok, Decode("casino2:" + new string('a', 128)));
        Assert.Equal(JoinPayloadStatus.Malformed, Decode("casino2:" + new string('a', 129)));
        // Bytes that are not valid UTF-8, and a null array, give Malformed instead of throwing.
        Assert.Equal(JoinPayloadStatus.Malformed, JoinPayload.Decode([0x63, 0xC3, 0x28]).Status);
        Assert.Equal(JoinPayloadStatus.Malformed, JoinPayload.Decode(null).Status);
        // Encode checks the ticket too and throws for a space, so a bad ticket cannot be sent.
        Assert.Throws<ArgumentException>(() => JoinPayload.Encode("no spaces"));
    }

    [Fact]
    public void Command_line_reads_flags_values_and_the_environment()
    {
        string[] args = ["game", "-apiUrl", "http://x", "-SERVER", "-port"];
        // Flag names match without regard to case: -apiurl finds -apiUrl, and -server finds
        // -SERVER.
        Assert.Equal("http://x", CommandLine.Get(args, "-apiurl"));
        // A flag that is the last argument has no value, so Get returns null.
        Assert.Null(CommandLine.Get(args, "-port"));
        Assert.Null(CommandLine.Get(args, "-missing"));
        Assert.True(CommandLine.Has(args, "-server"));
        Assert.False(CommandLine.Has(args, "-batchmode"));

        // This variable stays set for the rest of the process; the padded value shows that
        // GetOrEnvironment trims it.
        Environment.SetEnvironmentVariable("CASINO_TEST_PORT", " 7777 ");
        Assert.Equal("7777", CommandLine.GetOrEnvironment("-no-such-flag", "CASINO_TEST_PORT"));
        Assert.Null(CommandLine.GetOrEnvironment("-no-such-flag", "CASINO_TEST_UNSET"));
    }

    [Fact]
    public void Response_reader_maps_bodies_statuses_and_failures()
    {
        // A 200 body is deserialized, and a 204 with an empty body reads as null.
        Assert.Equal(5, ApiResponseReader.Read<Shared.Contracts.WalletResponse>(new ApiResponse(200, "{\"balance\":5}")).Balance);
        Assert.Null(ApiResponseReader.Read<Shared.Contracts.WalletResponse>(new ApiResponse(204, "")));

        ApiException Fail(ApiResponse r) => Assert.Throws<ApiException>(() => ApiResponseReader.Read<object>(r));
        // A problem body supplies Code from code and Message from detail, and the status is kept.
        var problem = Fail(new ApiResponse(409, "{\"code\":\"username_taken\",\"detail\":\"Taken.\"}"));
        Assert.Equal((409, "username_taken", "Taken."), (problem.Status, problem.Code, problem.Message));
        // With no usable code in the body, the status picks the code: 401 gives unauthorized, 429
        // gives rate_limited, and 400 gives invalid_request even for a non-object body.
        Assert.Equal("unauthorized", Fail(new ApiResponse(401, "")).Code);
        Assert.Equal("rate_limited", Fail(new ApiResponse(429, "")).Code);
        Assert.Equal("invalid_request", Fail(new ApiResponse(400, "[1]")).Code);
        // A title with no code keeps the generic unexpected_response code but takes its message
        // from the title.
        var titled = Fail(new ApiResponse(404, "{\"title\":\"Not Found\"}"));
        Assert.Equal(("unexpected_response", "Not Found"), (titled.Code, titled.Message));
        Assert.Equal("The server answered 500.", Fail(new ApiResponse(500, "oops")).Message);
        // Unparseable JSON on a 200 throws rather than returning null.
        Assert.Equal("unexpected_response", Fail(new ApiResponse(200, "{broken")).Code);
        // A transport failure has status 0 and is flagged as a network error.
        var network = Fail(ApiResponse.NetworkFailure("refused"));
        Assert.True(network.IsNetworkError);
        Assert.Equal(0, network.Status);
    }

    [Fact]
    public void World_places_visitors_and_spawns_on_the_floor()
    {
        // A table at z -0.5 with rotation 0 puts the visitor 1.3 along z at 0.8, 0.05 above the
        // floor, with yaw of magnitude 180.
        var spot = CasinoWorld.VisitSpot(new Vector3(-6, 0, -0.5f), 0, new Vector3(-6, 0, -2), out var yaw);
        Assert.True(spot == new Vector3(-6, 0.05f, 0.8f), spot.ToString());
        Assert.Equal(180f, Mathf.Abs(yaw), 3);
        // With no visitor position and rotation 90, the spot is 1.3 along -x and the yaw equals
        // the rotation.
        spot = CasinoWorld.VisitSpot(new Vector3(0, 0, 0), 90, null, out yaw);
        Assert.True(spot == new Vector3(-1.3f, 0.05f, 0), spot.ToString());
        Assert.Equal(90f, yaw);
        // OnFloor clamps x and z into ±14 and sets y to 0.05: (20, 3, -30) becomes (14, 0.05,
        // -14).
        Assert.Equal(new Vector3(14, 0.05f, -14), CasinoWorld.OnFloor(new Vector3(20, 3, -30)));
        // The random source is Dequeue, so a third draw by SpawnPoint would throw. With 0.25 then
        // 1, the point lands 2.5 along +z from SpawnCenter.
        var values = new Queue<float>([0.25f, 1f]);
        var spawn = CasinoWorld.SpawnPoint(values.Dequeue);
        Assert.True(spawn == CasinoWorld.SpawnCenter + new Vector3(0, 0, 2.5f), spawn.ToString());
        Assert.Equal(8, CasinoWorld.SlotMachines.Length);
        Assert.Equal(new Vector3(14, 0, 0.5f), CasinoWorld.SlotMachines[7].Position);
    }

    [Fact]
    public void Player_style_parses_prints_and_derives_every_slot()
    {
        Assert.Equal(13, PlayerStyle.SlotCount);
        // Parse keeps the first 13 letters and drops the rest; letter a is 0, so the 13th letter m
        // gives Shoes 12.
        var style = PlayerStyle.Parse("abcdefghijklmzz");
        Assert.Equal("abcdefghijklm", style.ToString());
        Assert.Equal(12, style[StyleSlot.Shoes]);
        // Slot values wrap over 26 choices, so -1 is stored as 25.
        style[StyleSlot.Hat] = -1;
        Assert.Equal(25, style[StyleSlot.Hat]);
        // A short, upper-case input still yields all 13 slots, each a.
        Assert.Equal("aaaaaaaaaaaaa", PlayerStyle.Parse("A").ToString());
        // Values 0, 2, …, 24 all fit in 0–25, so printing and parsing them again must round-trip.
        foreach (var slot in Enum.GetValues<StyleSlot>()) style[slot] = (int)slot * 2;
        var back = PlayerStyle.Parse(style.ToString());
        Assert.All(Enum.GetValues<StyleSlot>(), slot => Assert.Equal((int)slot * 2, back[slot]));
        var id = Guid.NewGuid();
        // For derives the same style from the same id each time, with every slot in range.
        Assert.Equal(PlayerStyle.For(id).ToString(), PlayerStyle.For(id).ToString());
        Assert.All(Enum.GetValues<StyleSlot>(), slot => Assert.InRange(PlayerStyle.For(id)[slot], 0, 25));

        // worn, a costume that hides clothes and hair leaves off the chosen top and hair
        AvatarModel.Option Part(bool costume = false) => new() { HidesClothes = costume, HidesHair = costume, Parts = [new GameObject().AddComponent<MeshRenderer>()] };
        // The costume sits in the Hat slot yet switches off the Hair and Top parts, so hiding
        // works across slots.
        var (hair, top, suit) = (Part(), Part(), Part(true));
        var model = new GameObject("Avatar").AddComponent<AvatarModel>();
        model.Slots = [new() { Kind = StyleSlot.Hair, Options = [hair] }, new() { Kind = StyleSlot.Top, Options = [top] }, new() { Kind = StyleSlot.Hat, Options = [suit] }];
        model.Wear(style);
        Assert.Equal([false, false, true], new[] { hair, top, suit }.Select(o => o.Parts[0].enabled));
    }

    [Fact]
    public void Roulette_layout_finds_the_spot_under_a_point()
    {
        // A cell's center maps back to its number, including 0.
        Assert.Equal("17", RouletteLayout.SpotAt(RouletteLayout.CellOf(17).center).Code);
        Assert.Equal("0", RouletteLayout.SpotAt(RouletteLayout.CellOf(0).center).Code);
        // The midpoint between two neighbouring cells selects their split bet, 17-18.
        var between = (RouletteLayout.CellOf(17).center + RouletteLayout.CellOf(18).center) / 2;
        Assert.Equal("17-18", RouletteLayout.SpotAt(between).Code);
        Assert.Equal("dozen2", RouletteLayout.SpotAt(RouletteLayout.AreaOf(RouletteSpot.Get("dozen2")).center).Code);
        Assert.Equal("red", RouletteLayout.SpotAt(RouletteLayout.AreaOf(RouletteSpot.Get("red")).center).Code);
        // A point off the layout hits no spot.
        Assert.Null(RouletteLayout.SpotAt(new Vector2(-5, -5)));
        // ToTable and FromTable invert each other for this table size, to three decimals.
        var table = RouletteLayout.ToTable(new Vector2(100, 60), new Vector2(1.68f, 0.82f), 0.1f);
        var plane = RouletteLayout.FromTable(table, new Vector2(1.68f, 0.82f));
        Assert.Equal((100f, 60f), ((float)Math.Round(plane.x, 3), (float)Math.Round(plane.y, 3)));
    }
}
