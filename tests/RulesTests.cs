/*
 * Checks the plug-in's audio and catalog helpers on their own, with no world: PcmPlayback's
 * conversion and filling, AudioRelayBuffer's resampling ring and its counters, and
 * SoundCatalogRules' categories and silence test. Each test builds its own instance, so neither
 * shared state nor test order plays a part.
 */
using System;
using EnemySoundboard;
using Xunit;

public class PcmPlaybackTests
{
    [Fact]
    public void ConvertResamplesAveragesChannelsAndClampsGain()
    {
        // 3 frames from 2 Hz to 3 Hz are 4.5 frames, rounded up.
        Assert.Equal(5, PcmPlayback.Convert(new float[3], 2, 1, 3, 1, 1f).Length);
        // One stereo frame (.2, .6) averages to .4, and gain 2 makes .8 on both output channels.
        Assert.Equal(new[] { .8f, .8f }, PcmPlayback.Convert(new[] { .2f, .6f }, 1, 2, 1, 2, 2f), AudioRelayBufferTests.Near);
        // The same frame sent to mono with gain 4 gives 1.6, which is clamped to 1.
        Assert.Equal(new[] { 1f }, PcmPlayback.Convert(new[] { .2f, .6f }, 1, 2, 1, 1, 4f));
        // A single sample can't make a two-channel frame, so the input is refused.
        Assert.Throws<ArgumentException>(() => PcmPlayback.Convert(new[] { .1f }, 1, 2, 1, 1, 1f));
    }

    [Fact]
    public void FillHandsOutTheDataThenZeroesAndFinishes()
    {
        var playback = new PcmPlayback();
        playback.Begin(new[] { .1f, .2f, .3f });
        var buffer = new float[2];
        playback.Fill(buffer);
        Assert.Equal(new[] { .1f, .2f }, buffer);
        Assert.False(playback.Finished);
        playback.Fill(buffer);
        Assert.Equal(new[] { .3f, 0f }, buffer);
        Assert.True(playback.Finished);
        playback.Stop();
        Assert.False(playback.Active);
    }

    [Fact]
    public void FillOfShortClampsBeforeScaling()
    {
        var playback = new PcmPlayback();
        playback.Begin(new[] { 2f, -.5f, -3f });
        var buffer = new short[4];
        playback.Fill(buffer);
        // 2 clamps to 1 and gives 32767; -.5 scales to -16383.5 and is cut toward zero to -16383;
        // -3 clamps to -1 and gives -32767, not -32768; the unused slot is 0.
        Assert.Equal(new short[] { 32767, -16383, -32767, 0 }, buffer);
        Assert.True(playback.Finished);
    }
}

public class AudioRelayBufferTests
{
    internal static bool Near(float a, float b) => Math.Abs(a - b) < 1e-6f;

    [Fact]
    public void BeginRefusesABadFormat()
    {
        Assert.Throws<ArgumentException>(() => new AudioRelayBuffer().Begin(48000, 3, 1f));
    }

    [Fact]
    public void PushResamplesWithGainAndClampAndCarriesThePhase()
    {
        var relay = new AudioRelayBuffer();
        relay.Begin(2, 1, 2f);
        // Channels are averaged: frames (.1, .3) and (.9, .9) become .2 and .9, which gain 2
        // doubles to .4 and 1.8. The 1s come from clamping. The outputs in between are midpoints,
        // as .4 lies between .2 and .6 of the second push.
        relay.Push(new[] { .1f, .3f, .9f, .9f }, 2, 1);
        relay.Push(new[] { .1f, .3f }, 1, 1);
        var buffer = new float[8];
        relay.Fill(buffer);
        Assert.Equal(new[] { .4f, 1f, 1f, 1f, .2f, .4f, .6f, .6f }, buffer, Near);
        Assert.Equal(1f, relay.Peak);
        // 3 Hz into 4 Hz: one frame gives 2 outputs, the leftover phase makes the next give 1.
        relay.Begin(4, 1, 1f);
        relay.Push(new[] { .5f }, 1, 3);
        relay.Push(new[] { .5f }, 1, 3);
        Assert.Equal(3, relay.Received);
    }

    [Fact]
    public void AFullRingDropsTheOldestFrame()
    {
        var relay = new AudioRelayBuffer();
        relay.Begin(48000, 2, 1f);
        // 192000 mono samples at the output rate make 192000 stereo frames, 384000 samples. One
        // more frame after them leaves the count at 384000 by dropping the first frame, the one
        // holding .5.
        var data = new float[192000];
        data[0] = .5f;
        relay.Push(data, 1, 48000);
        relay.Push(new[] { .25f }, 1, 48000);
        Assert.Equal(384000, relay.Buffered);
        var frame = new float[2];
        Assert.True(relay.ReadFrame(frame));
        Assert.Equal(new[] { 0f, 0f }, frame);
    }

    [Fact]
    public void ReadFrameHandsOutWholeFramesOnly()
    {
        var relay = new AudioRelayBuffer();
        relay.Begin(1, 1, 1f);
        relay.Push(new[] { .5f, .5f, -.5f }, 1, 1);
        var frame = new float[2];
        Assert.True(relay.ReadFrame(frame));
        // Three mono samples leave one after a two-sample frame is read, too few for another; Fill
        // then gives that -.5 as -16383 and pads with 0.
        Assert.False(relay.ReadFrame(frame));
        Assert.Equal(1, relay.Buffered);
        var samples = new short[2];
        relay.Fill(samples);
        Assert.Equal(new short[] { -16383, 0 }, samples);
    }

    [Fact]
    public void StopKeepsPeakAndReceived()
    {
        var relay = new AudioRelayBuffer();
        relay.Begin(1, 1, 1f);
        relay.Push(new[] { .5f, -.75f }, 1, 1);
        relay.Stop();
        Assert.False(relay.Active);
        Assert.Equal(0, relay.Buffered);
        // Peak is the largest magnitude, .75 from -.75, and a Push after Stop adds nothing to
        // Received.
        Assert.Equal(.75f, relay.Peak);
        Assert.Equal(2, relay.Received);
        relay.Push(new[] { 1f }, 1, 1);
        Assert.Equal(2, relay.Received);
    }
}

public class SoundCatalogRulesTests
{
    [Theory]
    [InlineData("attackSound", "death_01", "Atak")] // the action wins over the clip name
    [InlineData("", "bigHurt", "Bol / obrazenia")] // else the clip name
    [InlineData("deathScream", null, "Smierc")] // the first rule wins
    [InlineData("startRun", "", "Ruch")] // camelCase is split
    [InlineData(null, "clip01", "Inne")]
    public void CategoryFilesByActionThenClipName(string action, string clipName, string category)
    {
        Assert.Equal(category, SoundCatalogRules.Category(action, clipName));
    }

    [Fact]
    public void HasAudibleSamplesRejectsSilenceAndNaN()
    {
        Assert.True(SoundCatalogRules.HasAudibleSamples(new[] { 0f, .01f }));
        Assert.False(SoundCatalogRules.HasAudibleSamples(new[] { 0f, .0000005f }));
        // One NaN rejects the clip even next to an audible .5.
        Assert.False(SoundCatalogRules.HasAudibleSamples(new[] { .5f, float.NaN }));
    }
}
