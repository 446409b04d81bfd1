using System.Text;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>WAV captured from the microphone: a minimal RIFF with PCM payload, written during
/// capture. Measurement statistics are computed inside the writer as the audio flows through it
/// rather than on retained buffers — the file collects up to ten minutes of 48 kHz/16-bit mono
/// (~55 MB) and must never be turned into a managed byte array while being written.</summary>
/// <remarks>
/// The format is fixed at 48 kHz / 16-bit / mono. The header is written with zero length fields
/// and patched on disposal, so the writer stays forward-only while recording.
/// </remarks>
internal sealed class VoiceRecordingWavWriter : IDisposable
{
    /// <summary>
    /// The format is fixed at 48 kHz, 16-bit, mono, so one second of audio is 96 000 bytes.
    /// </summary>
    internal const int SampleRate = 48_000;
    internal const int BytesPerSample = 2;
    internal const int MaximumSeconds = 600;
    /// <summary>
    /// The cap is 48 000 × 600 × 2 = 57 600 000 bytes. It is computed in long to match DataLength
    /// and the remaining-bytes arithmetic.
    /// </summary>
    internal const long MaximumBytes = (long)SampleRate * MaximumSeconds * BytesPerSample;

    private readonly FileStream stream;
    private bool disposed;

    internal long DataLength { get; private set; }
    /// <summary>
    /// Elapsed time is the byte count divided by 96 000. For example, 4 800 000 bytes gives 50
    /// seconds.
    /// </summary>
    internal TimeSpan Elapsed => TimeSpan.FromSeconds(DataLength / (double)(SampleRate * BytesPerSample));
    internal bool AtLimit => DataLength >= MaximumBytes;

    internal VoiceRecordingWavWriter(string path)
    {
        // CreateNew throws if the file already exists, so an earlier take is never overwritten.
        // FileShare.Read lets other readers open the file while it is being recorded.
        stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        try
        {
            // Placeholder header with zero lengths. Dispose rewrites it once the final data length
            // is known.
            stream.Write(Header(0));
        }
        catch
        {
            // A constructor that throws hands no object back to the caller, so the stream must be
            // closed here.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Appends bounded PCM16 audio and returns its level statistics without retaining the
    /// samples: the level 0…1 and the amplitude-clipped flag. Audio beyond the 10-minute cap is
    /// dropped rather than written.</summary>
    internal (double Peak, bool Clipped) Append(ReadOnlySpan<byte> samples)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        long remaining = MaximumBytes - DataLength;
        // Any odd trailing byte is dropped so that every write stays sample-aligned, and the count
        // is capped by the room left before the limit. For example, 4 801 bytes with plenty of
        // room writes 4 800. The remaining room is always even, because every write adds an even
        // count.
        int count = (int)Math.Min(samples.Length - (samples.Length % BytesPerSample), remaining);
        // This is zero once the cap is reached or when the input holds less than one whole sample.
        // Nothing is written, and the result reads as silence.
        if (count <= 0)
        {
            return (0, false);
        }

        ReadOnlySpan<byte> chunk = samples[..count];
        stream.Write(chunk);
        DataLength += count;
        // Only the bytes actually written are measured, so audio dropped at the cap never affects
        // the level.
        return Measure(chunk);
    }

    /// <summary>Level of a raw PCM16 buffer: the RMS in decibels mapped from −60…0 dBFS onto 0…1,
    /// and whether any sample reached ≥ 0.89 full scale (an amplitude measure — clipping cannot be
    /// told from a loud waveform and is never diagnosed because of it).</summary>
    internal static (double Peak, bool Clipped) Measure(ReadOnlySpan<byte> samples)
    {
        double peak = 0;
        int highest = 0;
        int count = samples.Length / BytesPerSample;
        // An empty buffer reports silence rather than dividing by zero.
        if (count == 0)
        {
            return (0, false);
        }

        for (int index = 0; index < count; index++)
        {
            short sample = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(samples.Slice(index * BytesPerSample, 2));
            // The sample is widened to int before Math.Abs, because Math.Abs(short.MinValue) would
            // overflow. The highest possible magnitude is therefore 32 768.
            highest = Math.Max(highest, Math.Abs((int)sample));
            peak += (double)sample * sample;
        }

        // The RMS is normalised to full scale, 32 768, so it falls in the range 0…1.
        double rms = Math.Sqrt(peak / count) / 32768.0;
        // The decibel value is shifted from −60…0 onto 0…1, and anything quieter than −60 dB
        // clamps to 0. For example, an RMS of 0.1 is −20 dB, which maps to 40/60 ≈ 0.67. Pure
        // silence maps directly to 0. The clipping threshold 29 204 is about 0.89 of 32 768.
        return (Math.Clamp(((rms > 0 ? 20 * Math.Log10(rms) : -60.0) + 60.0) / 60.0, 0, 1), highest >= 29_204);
    }

    internal static byte[] Header(long length)
    {
        byte[] header = new byte[44];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(header, 0);
        // The RIFF chunk size is the file length minus its first 8 bytes, which is 36 header bytes
        // plus the data. The checked cast throws if the size would exceed uint.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), checked((uint)(36 + length)));
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(header, 8);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 16);
        // Audio format 1 (PCM), followed by 1 channel.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20), 1);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), 1);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), SampleRate);
        // Byte rate is 48 000 × 2 = 96 000. Block align is 2 bytes per mono frame.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), SampleRate * BytesPerSample);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), BytesPerSample);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(header, 36);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), checked((uint)length));
        return header;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before patching, so a patch that throws is not retried by a second
        // Dispose. The stream is still closed in the finally block.
        disposed = true;
        try
        {
            // Patch the declared lengths now that the final byte count is known.
            stream.Position = 0;
            stream.Write(Header(DataLength));
            // The patched header is forced to disk, so the file's declared lengths match its data
            // once the writer is closed.
            stream.Flush(flushToDisk: true);
        }
        finally
        {
            stream.Dispose();
        }
    }
}

/// <summary>Inline expressive tag choices shown to the operator while editing a voice-over text.
/// The stored token is written exactly as the model documents it; only the display label follows
/// the UI language.</summary>
public static class VoiceTagCatalog
{
    private static readonly TagDefinition[] Gemini =
    [
        new("[excited]", "Excited", "Возбуждённый"),
        new("[curious]", "Curious", "Любопытный"),
        new("[amused]", "Amused", "Весёлый"),
        new("[hopeful]", "Hopeful", "С надеждой"),
        new("[admiring]", "Admiring", "Восхищённый"),
        new("[enthusiastic]", "Enthusiastic", "Воодушевлённый"),
        new("[nervous]", "Nervous", "Нервный"),
        new("[frustrated]", "Frustrated", "Раздражённый"),
        new("[confused]", "Confused", "Растерянный"),
        new("[angry]", "Angry", "Злой"),
        new("[anxious]", "Anxious", "Тревожный"),
        new("[panicked]", "Panicked", "Паника"),
        new("[whispers]", "Whispers", "Шёпот"),
        new("[soft]", "Soft", "Мягкий"),
        new("[shouting]", "Shouting", "Крик"),
        new("[slow]", "Slow", "Медленно"),
        new("[fast]", "Fast", "Быстро"),
        new("[serious]", "Serious", "Серьёзный"),
        new("[laughs]", "Laughs", "Смеётся"),
        new("[laughing]", "Laughing", "Смех"),
        new("[sigh]", "Sigh", "Вздох"),
        new("[gasp]", "Gasp", "Вскрик"),
        new("[short pause]", "Short pause", "Короткая пауза"),
        new("[long pause]", "Long pause", "Долгая пауза"),
        new("[furious]", "Furious", "Яростный"),
        new("[screaming]", "Screaming", "Вопль"),
        new("[menacing]", "Menacing", "Угрожающий"),
        new("[bitter]", "Bitter", "Озлобленный"),
        new("[hysterical]", "Hysterical", "Истеричный"),
        new("[desperate]", "Desperate", "Отчаянный"),
        new("[sobbing]", "Sobbing", "Рыдания"),
        new("[voice cracking]", "Voice cracking", "Голос срывается"),
        new("[unhinged]", "Unhinged", "Неадекватный"),
        new("[mad laughter]", "Mad laughter", "Безумный смех"),
    ];

    private static readonly TagDefinition[] Gemini38 =
    [
        new("<laugh>", "Laugh", "Смех"),
        new("<whispering>", "Whispering", "Шёпот"),
        new("<short pause>", "Short Pause", "Короткая пауза"),
        new("<long pause>", "Long Pause", "Длинная пауза"),
        new("<sigh>", "Sigh", "Вздох"),
        new("<breath>", "Breath", "Вдох"),
        new("<cry>", "Cry", "Плач"),
        new("<shout>", "Shout", "Крик"),
        new("<argh>", "Argh", "Argh"),
        new("<cackle>", "Cackle", "Cackle"),
        new("<cheer>", "Cheer", "Cheer"),
        new("<chuckle>", "Chuckle", "Chuckle"),
        new("<chuckles>", "Chuckles", "Chuckles"),
        new("<cough>", "Cough", "Кашель"),
        new("<exhales>", "Exhales", "Exhales"),
        new("<gasp>", "Gasp", "Вскрик"),
        new("<giggle>", "Giggle", "Хихиканье"),
        new("<groan>", "Groan", "Groan"),
        new("<growl>", "Growl", "Growl"),
        new("<grr>", "Grr", "Grr"),
        new("<grunt>", "Grunt", "Grunt"),
        new("<heavy breath>", "Heavy Breath", "Heavy Breath"),
        new("<hiss>", "Hiss", "Hiss"),
        new("<laughter>", "Laughter", "Laughter"),
        new("<moan>", "Moan", "Moan"),
        new("<pant>", "Pant", "Pant"),
        new("<pff>", "Pff", "Pff"),
        new("<phew>", "Phew", "Phew"),
        new("<scream>", "Scream", "Scream"),
        new("<shriek>", "Shriek", "Shriek"),
        new("<sighs>", "Sighs", "Sighs"),
        new("<sneeze>", "Sneeze", "Sneeze"),
        new("<snicker>", "Snicker", "Snicker"),
        new("<snort>", "Snort", "Snort"),
        new("<sob>", "Sob", "Sob"),
        new("<throat-clearing>", "Throat-Clearing", "Throat-Clearing"),
        new("<tsk>", "Tsk", "Tsk"),
        new("<whimper>", "Whimper", "Whimper"),
        new("<whispers>", "Whispers", "Whispers"),
        new("<yawn>", "Yawn", "Yawn"),
    ];

    private static readonly TagDefinition[] Minimax =
    [
        new("(laughs)", "Laughs", "Смех"),
        new("(chuckle)", "Chuckle", "Усмешка"),
        new("(coughs)", "Coughs", "Кашель"),
        new("(clear-throat)", "Clear throat", "Прочистка горла"),
        new("(groans)", "Groans", "Стон"),
        new("(breath)", "Breath", "Дыхание"),
        new("(pant)", "Pant", "Тяжёлое дыхание"),
        new("(inhale)", "Inhale", "Вдох"),
        new("(exhale)", "Exhale", "Выдох"),
        new("(gasps)", "Gasps", "Вскрик"),
        new("(sniffs)", "Sniffs", "Шмыганье"),
        new("(sighs)", "Sighs", "Вздох"),
        new("(snorts)", "Snorts", "Фырканье"),
        new("(burps)", "Burps", "Отрыжка"),
        new("(lip-smacking)", "Lip-smacking", "Причмокивание"),
        new("(humming)", "Humming", "Напевание"),
        new("(hissing)", "Hissing", "Шипение"),
        new("(emm)", "Emm", "Эм-м"),
        new("(sneezes)", "Sneezes", "Чихание"),
        new("<#0.5#>", "Pause 0.5s", "Пауза 0,5 сек"),
        new("<#1#>", "Pause 1s", "Пауза 1 сек"),
        new("<#2#>", "Pause 2s", "Пауза 2 сек"),
    ];

    private static readonly TagDefinition[] ElevenLabs =
    [
        new("[screaming]", "Screaming", "Вопль"),
        new("[panicked]", "Panicked", "Паника"),
        new("[hysterical]", "Hysterical", "Истерика"),
        new("[stammers]", "Stammers", "Заикание"),
        new("[unhinged]", "Unhinged", "Неадекватный"),
        new("[cry]", "Cry", "Плач"),
        new("[terror]", "Terror", "Ужас"),
        new("[inhale]", "Inhale", "Вдох"),
        new("[exhale]", "Exhale", "Выдох"),
        new("[sigh]", "Sigh", "Вздох"),
        new("[gasp]", "Gasp", "Вскрик"),
        new("[laugh]", "Laugh", "Смех"),
        new("[giggle]", "Giggle", "Хихиканье"),
        new("[chuckle]", "Chuckle", "Усмешка"),
        new("[whisper]", "Whisper", "Шёпот"),
        new("[quietly]", "Quietly", "Тихо"),
        new("[softly]", "Softly", "Мягко"),
        new("[calm]", "Calm", "Спокойный"),
        new("[serious]", "Serious", "Серьёзный"),
        new("[angry]", "Angry", "Злой"),
        new("[sad]", "Sad", "Грустный"),
        new("[happy]", "Happy", "Радостный"),
        new("[excited]", "Excited", "Возбуждённый"),
        new("[nervous]", "Nervous", "Нервный"),
        new("[sarcastic]", "Sarcastic", "Саркастичный"),
        new("[romantic]", "Romantic", "Романтичный"),
        new("[tender]", "Tender", "Нежный"),
        new("[flirty]", "Flirty", "Кокетливый"),
        new("[pause]", "Pause", "Пауза"),
        new("[slowly]", "Slowly", "Медленно"),
    ];

    public static IReadOnlyList<VoiceTagOption> ForModel(AudioModelId model, bool russian)
    {
        // An unrecognised model gets an empty list rather than another model's tags.
        return model switch
        {
            AudioModelId.Gemini => Build(Gemini, russian),
            AudioModelId.Gemini38FlashPreview or AudioModelId.Gemini38Pro => Build(Gemini38, russian),
            AudioModelId.MiniMax => Build(Minimax, russian),
            AudioModelId.ElevenLabs or AudioModelId.ElevenLabsV3 or AudioModelId.ElevenLabsV3Alpha => Build(ElevenLabs, russian),
            _ => [],
        };
    }

    /// <summary>
    /// Each call builds a new array. The chip colour is derived from the token, so the same tag is
    /// tinted the same way for every model.
    /// </summary>
    private static IReadOnlyList<VoiceTagOption> Build(IReadOnlyList<TagDefinition> tags, bool russian) =>
        tags.Select(tag => new VoiceTagOption(tag.Token, russian ? tag.Russian : tag.English, Accent(Category(tag.Token)))).ToArray();

    /// <summary>Semantic grouping of a tag. Classification keys off the token's documented role
    /// (delivery emotion vs. non-verbal sound vs. pacing), never off the provider, so every
    /// model's list sorts the same tag the same way.</summary>
    public static string Category(string token)
    {
        // Matching is by lower-case substring, so for example "[softly]" matches "soft" and
        // "[slowly]" matches "slow".
        string key = token.ToLowerInvariant();
        // The order of these checks decides every overlapping token. Timing is checked first, so
        // both "[short pause]" and Minimax's "<#1#>" land here.
        if (new[] { "pause", "<#", "slow", "fast" }.Any(key.Contains))
        {
            return "timing";
        }

        // Positive is checked before tension, so "[mad laughter]" matches "laugh" and is grouped
        // as positive.
        if (new[]
        {
            "excited", "curious", "amused", "hopeful", "admiring", "enthusiastic",
            "happy", "laugh", "giggle", "chuckle",
            "romantic", "tender", "flirty", "calm",
        }.Any(key.Contains))
        {
            return "positive";
        }

        // Tension is checked before speech and reactions. As a result, "<cry>" and "[screaming]"
        // are grouped as tension, and "<scream>" falls to other because "scream" matches none of
        // the keys.
        if (new[]
        {
            "nervous", "frustrated", "confused", "angry", "anxious", "panicked", "furious",
            "screaming", "menacing", "bitter", "hysterical", "desperate", "sobbing",
            "unhinged", "terror", "cry", "sad",
        }.Any(key.Contains))
        {
            return "tension";
        }

        // "[whispers]" and "<whispering>" both match "whisper" here. "<shout>" matches no key and
        // ends up in other.
        if (new[] { "whisper", "soft", "shouting", "serious", "quietly", "stammer", "voice cracking" }.Any(key.Contains))
        {
            return "speech";
        }

        // "<heavy breath>", "(pant)" and "<throat-clearing>" are grouped as reactions by
        // substring.
        if (new[]
        {
            "sigh", "gasp", "inhale", "exhale", "cough", "throat", "groan", "breath", "pant",
            "sniff", "snort", "burp", "lip-smacking", "humming", "hissing", "emm", "sneeze",
        }.Any(key.Contains))
        {
            return "reactions";
        }

        // Tokens that match no key, such as "<argh>" or "<tsk>", fall back to other. Other is
        // tinted grey by Accent and gets no inline accent.
        return "other";
    }

    /// <summary>The saturated accent each category's chips are tinted with.</summary>
    public static string Accent(string category) => category switch
    {
        "positive" => "#57C77A",
        "tension" => "#DB595C",
        "speech" => "#52ADEB",
        "reactions" => "#A88ADB",
        "timing" => "#D1AD57",
        _ => "#777777",
    };

    /// <summary>Lighter accent for the inline tags already inside a text, so an applied tag keeps
    /// its category colour while standing apart from the chips offering a tag. Uncategorised
    /// tags get none.</summary>
    public static string? InlineAccent(string category) => category switch
    {
        "positive" => "#65CE8D",
        "tension" => "#E4706F",
        "speech" => "#61BCEF",
        "reactions" => "#B89FE2",
        "timing" => "#DABA69",
        _ => null,
    };

    /// <summary>
    /// Any unknown category is labelled Other, mirroring the grey fallback in Accent.
    /// </summary>
    public static string CategoryLabel(string category, bool russian) => category switch
    {
        "positive" => russian ? "Позитивные" : "Positive",
        "tension" => russian ? "Напряжение" : "Tension",
        "speech" => russian ? "Манера речи" : "Speech",
        "reactions" => russian ? "Реакции" : "Reactions",
        "timing" => russian ? "Паузы / темп" : "Timing",
        _ => russian ? "Другое" : "Other",
    };

    /// <summary>
    /// The token is stored exactly as the model expects it. Only English or Russian is chosen for
    /// the label.
    /// </summary>
    private sealed record TagDefinition(string Token, string English, string Russian);
}

/// <summary>A ready audio input: the file to use and the reference metadata for a generated
/// voice-over (null for an imported clip).</summary>
public sealed record PreparedAudioInput(string Path, SeedanceAudioReferenceMetadata? Metadata);
