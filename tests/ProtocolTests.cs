/*
 * Checks the line protocol. Every sample message must encode to a single line that decodes to the
 * same type and re-encodes to the identical text. Encoded lines must name the message type and
 * write enum-typed fields by name. Malformed lines must decode to null instead of throwing, and
 * direction vectors must treat y as growing southward.
 */
using System.Collections.Generic;
using Elderfalls.Shared;

namespace Elderfalls.Tests;

public class ProtocolTests
{
    /// <summary>
    /// The samples cover an empty message, arrays, nested records, a dictionary and an enum, so
    /// each value shape gets a round trip.
    /// </summary>
    public static TheoryData<Message> Messages => new()
    {
        new UsePotion(),
        new Hello("Lira Sombra", 33, "contraseña", 1234567),
        new BuybackState(["sword", "shield"], [40, 25]),
        new CharacterList(1234567, [new CharacterInfo("Juan Del Bosque", 12, 1, 0, 0, 3)], 5, "isla.json"),
        new MonsterState(9, "rat", 10, 12, 0, Direction.SouthWest, 5, 8),
        new GroundObject(4, "corpse", "rat", 10, 12, 0),
        new QuestUpdate(new Dictionary<string, int> { ["pio_golpes"] = 2 }, ["despertar"]),
        new HuntUpdate(new HuntState { Active = new HuntOffer { Kind = "rat", Goal = 10, Points = 2 }, Progress = 4 }, 1700000000),
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void EncodedMessageDecodesToTheSame(Message message)
    {
        string line = Protocol.Encode(message);
        Message back = Protocol.Decode(line);

        // A newline inside the text would split one message into two for line-based readers such
        // as Peer.
        Assert.DoesNotContain('\n', line);
        Assert.IsType(message.GetType(), back);
        // Comparing re-encoded text avoids relying on record equality, which compares array and
        // dictionary members by reference.
        Assert.Equal(line, Protocol.Encode(back));
    }

    [Fact]
    public void LineNamesTheKindAndEnumsByName()
    {
        // An int parameter stays a number, while a Direction-typed field is written as its name.
        Assert.Equal("""{"type":"TurnRequest","Dir":2}""", Protocol.Encode(new TurnRequest(2)));
        Assert.Contains("\"Dir\":\"SouthWest\"", Protocol.Encode(new MonsterState(9, "rat", 1, 1, 0, Direction.SouthWest, 5, 8)));
    }

    /// <summary>
    /// Cases: empty text, text that is not JSON, a non-object, no "type" key, an unknown type name,
    /// and a field of the wrong type.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("esto no es JSON")]
    [InlineData("[1,2]")]
    [InlineData("""{"Id":1}""")]
    [InlineData("""{"type":"Teleport","Id":1}""")]
    [InlineData("""{"type":"PlayerLeft","Id":"uno"}""")]
    public void UnreadableLineDecodesToNull(string line)
    {
        Assert.Null(Protocol.Decode(line));
    }

    [Theory]
    [InlineData(Direction.North, 0, -1)]
    [InlineData(Direction.SouthWest, -1, 1)]
    public void DirVectorStepsOneTileSouthIsPlusY(Direction dir, int x, int y)
    {
        // North gives (0, -1) and SouthWest gives (-1, 1), so y grows toward the south.
        Assert.Equal((x, y), Protocol.DirVector((int)dir));
    }
}
