/*
 * Tests the Civilization VI trainer in two ways. CivTrainerTests send commands to one game
 * process, shared through the CivGame fixture, and read the state line that process prints after
 * each command. CivTunerTests cover opening the game, a running game with nothing on its port, and
 * QueryAsync reading canned frames from an in-memory Peer instead of a socket.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// The tuner stand-in, running as the game for the tests of one class.
/// </summary>
public sealed class CivGame : IDisposable {
  internal readonly System.Diagnostics.Process Process;

  public CivGame() {
    // Stand.Ready has an empty body, but calling it makes Stand's static constructor rebuild HOME
    // before the game starts.
    Stand.Ready();
    Process = Stand.Start(Stand.Game("289070", "Base", "Binaries", "Win64Steam", "CivilizationVI.exe"), Path.Combine(Stand.Root, "stubs", "civ", "tuner.lua"));
    // Polls for up to ten seconds until a TCP connection to port 4318 succeeds. A refused
    // connection throws SocketException and counts as not ready, so no test runs before the game
    // listens.
    Assert.True(Stand.Until(() => {
      try { using var client = new TcpClient("127.0.0.1", 4318); return true; } catch (SocketException) { return false; }
    }).Result);
  }

  /// <summary>
  /// Runs a command and gives the game's state line that it printed after the command.
  /// </summary>
  internal async Task<(string Status, string State)> Run(string command) {
    var status = (await CivTrainer.ExecuteAsync(command)).Status;
    // A null read at the end of the output becomes an empty string.
    return (status, Process.StandardOutput.ReadLine() ?? "");
  }

  public void Dispose() { Process.Kill(); Process.Dispose(); }
}

/// <summary>
/// IClassFixture makes xUnit create one CivGame for every test in this class, so gold, research and
/// production carry over between tests.
/// </summary>
public class CivTrainerTests(CivGame game) : IClassFixture<CivGame> {
  /// <summary>
  /// Takes the integer after name= at a word boundary: Read("gold=250 tech=-1", "tech") gives -1. A
  /// missing name leaves the group empty, and int.Parse throws.
  /// </summary>
  static int Read(string state, string name) => int.Parse(Regex.Match(state, "\\b" + name + "=(-?\\d+)").Groups[1].Value);

  [Fact]
  public async Task GoldAddsAThousandToTheTreasury() {
    var (status, before) = await game.Run("inspect");
    Assert.Equal("live", status);
    (status, var after) = await game.Run("gold");
    Assert.Equal(("liveApplied", Read(before, "gold") + 1000), (status, Read(after, "gold")));
    // Calls CivTrainer directly rather than Run, so an unknown command reads no state line.
    Assert.Equal("error", (await CivTrainer.ExecuteAsync("fly")).Status);
  }

  [Fact]
  public async Task ResearchFinishesTheTechThenFindsNoneInProgress() {
    var (status, state) = await game.Run("research");
    Assert.Equal(("liveApplied", -1, 1), (status, Read(state, "tech"), Read(state, "techs")));
    // The second request has no tech left to finish, so it must answer civResearch.
    Assert.Equal("civResearch", (await game.Run("research")).Status);
  }

  [Fact]
  public async Task ProductionFinishesTheBuildThenFindsAnEmptyQueue() {
    var (status, state) = await game.Run("production");
    Assert.Equal(("liveApplied", 1), (status, Read(state, "built")));
    Assert.Equal("civProduction", (await game.Run("production")).Status);
  }

  [Fact]
  public async Task HealRepairsEveryUnit() {
    var (status, state) = await game.Run("heal");
    Assert.Equal("liveApplied", status);
    // Both unit entries at the end of the line must begin with 0/.
    Assert.Matches("units=0/\\d/\\d,0/\\d/\\d$", state);
  }
}

public class CivTunerTests {
  public CivTunerTests() => Stand.Ready();

  [Fact]
  public async Task OpenSwitchesTheTunerOnAndStartsTheGame() {
    var options = Path.Combine(Stand.Home, "My Games", "Sid Meier's Civilization VI", "AppOptions.txt");
    Directory.CreateDirectory(Path.GetDirectoryName(options)!);
    File.WriteAllText(options, ";; Tuner\r\nEnableTuner 0\r\nPlayMovies 1\r\n");
    Assert.Equal("starting", (await CivTrainer.ExecuteAsync("open")).Status);
    // Only the EnableTuner value changes; the other lines and the CRLF endings stay as written.
    Assert.Equal(";; Tuner\r\nEnableTuner 1\r\nPlayMovies 1\r\n", File.ReadAllText(options));
    var executable = Stand.Game("289070", "Base", "Binaries", "Win64Steam", "CivilizationVI.exe");
    Assert.True(await Stand.Until(() => Stand.Running(executable)));
    Stand.Stop(executable);
  }

  [Fact]
  public async Task ARunningGameWithoutTheTunerPortIsNotQueried() {
    // The lua snippet only sleeps for 20 seconds, so the game's process exists but nothing answers
    // on the tuner port.
    using var game = Stand.Start(Stand.Game("289070", "Base", "Binaries", "Win64Steam", "CivilizationVI.exe"), "-e", "require('socket').sleep(20)");
    try {
      Assert.Equal("civTuner", (await CivTrainer.ExecuteAsync("gold")).Status);
    } finally {
      game.Kill();
    }
  }

  /// <summary>
  /// A peer that answers with the given frames whatever it is sent.
  /// </summary>
  sealed class Peer(params byte[][] frames) : Stream {
    /// <summary>
    /// The frames are joined once. Each Read takes the next bytes, and Read returns 0 after the
    /// last one.
    /// </summary>
    readonly MemoryStream replies = new([.. frames.SelectMany(frame => frame)]);
    public override int Read(byte[] buffer, int offset, int count) => replies.Read(buffer, offset, count);
    public override void Write(byte[] buffer, int offset, int count) { }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
  }

  static byte[] Frame(uint tag, string body, int? length = null) {
    var bytes = new byte[body.Length + 9];
    // The length counts the body plus the zero byte that new byte[] leaves at the end. For
    // Frame(4, "0\0App UI"), the 8-character body gives 17 bytes, length 9, tag 4 at offset 4, the
    // body at 8–15 and a zero at 16.
    BinaryPrimitives.WriteInt32LittleEndian(bytes, length ?? body.Length + 1);
    BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), tag);
    Encoding.ASCII.GetBytes(body, 0, body.Length, bytes, 8);
    return bytes;
  }

  static Task<WorldBoxTrainer.State> Query(params byte[][] frames) => CivTrainer.QueryAsync(new Peer(frames), "1", "", CancellationToken.None);

  [Fact]
  public async Task QueryRefusesAnswersThatAreNotTheTuners() {
    Assert.Equal("liveWorld", (await Query(Frame(4, "0\0App UI"))).Status);
    // Only the length field changes, to 70,000; QueryAsync must throw instead of answering.
    await Assert.ThrowsAsync<InvalidDataException>(() => Query(Frame(4, "0\0App UI", length: 70_000)));
    var noise = Enumerable.Repeat(Frame(uint.MaxValue, "1\0GameCore_Tuner: hello"), 16);
    // A GameCore_Tuner frame is followed by 16 frames tagged uint.MaxValue and one last frame; the
    // expected status is error.
    Assert.Equal("error", (await Query([Frame(4, "1\0GameCore_Tuner"), .. noise, Frame(uint.MaxValue, "1\0late")])).Status);
  }
}
