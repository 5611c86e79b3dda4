// Stand-in for the game's voice: PlayerVoiceChat (a player's voice source, its TTS voice and, for
// the local player in a room, the processor every captured voice frame passes through), TTSVoice
// (text-to-speech spoken word by word in game time), Sound (a set of clips played at a point),
// AudioListenerFollow and AudioLowPassLogic (muffling a source heard through walls).
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Strobotnik.Klattersynth;
using UnityEngine;
using UnityEngine.Audio;

public partial class PlayerVoiceChat : MonoBehaviour, IPunObservable
{
    public static PlayerVoiceChat instance;
    public PlayerAvatar playerAvatar;
    internal bool isTalking;
    public AudioSource audioSource;
    public AudioMixerGroup mixerMicrophoneSound, mixerMicrophoneSpectate, mixerTTSSound, mixerTTSSpectate;
    public GameObject TTSprefab;
    public AudioSource ttsAudioSource;
    public TTSVoice ttsVoice;
    private LocalVoicePlaybackProcessor processor;
    private float[] speech;
    private int speechRate, speechChannels, speechAt;
    private float talkUntil, nextFrameAt;
    private AudioClip clip;
    // Host API: this client's voice processor takes 16-bit frames (else float frames).
    public bool shortFrames;

    // What each captured frame of the local voice passes through on its way out.
    public partial class LocalVoicePlaybackProcessor
    {
        internal bool captureEnabled;
        internal int samplingRate = 48000;
        internal int channels = 1;
        internal int frames;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessedFrame(short[] buf, bool transmitting) => frames++;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessedFrame(float[] buf, bool transmitting) => frames++;
    }

    private void Awake()
    {
        processor = new LocalVoicePlaybackProcessor();
        if (TTSprefab && !ttsVoice)
        {
            GameObject tts = Instantiate(TTSprefab, transform);
            tts.transform.localPosition = Vector3.up * 1.6f;
            ttsVoice = tts.GetComponent<TTSVoice>();
            ttsAudioSource = tts.GetComponent<AudioSource>();
        }
    }

    // Host API: the player says this sound (interleaved samples). isTalking holds for its length;
    // others hear it from the voice source; the local player's own voice, in a room, goes out
    // frame by frame through the processor (alone, the host feeds it to the Microphone instead).
    public void Speak(float[] samples, int rate, int channels)
    {
        speech = samples; speechRate = rate; speechChannels = Math.Max(1, channels); speechAt = 0;
        float seconds = samples.Length / (float)speechChannels / rate;
        talkUntil = Time.time + seconds;
        isTalking = true;
        Console.WriteLine($"[Voice] {(playerAvatar ? playerAvatar.playerName : name)} talks ({seconds:F1} s)");
        if (playerAvatar && playerAvatar.isLocal || !audioSource) return;
        if (clip) { audioSource.Stop(); Destroy(clip); }
        clip = AudioClip.Create((playerAvatar ? playerAvatar.playerName : name) + " voice", samples.Length / speechChannels, speechChannels, rate, false);
        clip.SetData(samples, 0);
        audioSource.clip = clip;
        audioSource.Play();
    }

    private void Update()
    {
        if (isTalking && Time.time >= talkUntil) isTalking = false;
        if (!playerAvatar || !playerAvatar.isLocal || !SemiFunc.IsMultiplayer()) return;
        // Every 20 ms of game time one frame: the voice while it talks (capture on), silence otherwise.
        if (nextFrameAt < Time.time - 0.1f) nextFrameAt = Time.time;
        for (; nextFrameAt <= Time.time; nextFrameAt += 0.02f)
        {
            if (speech != null && speechAt < speech.Length)
            {
                processor.samplingRate = speechRate;
                processor.channels = speechChannels;
                processor.captureEnabled = true;
                var frame = new float[Math.Min(speechRate / 50 * speechChannels, speech.Length - speechAt)];
                Array.Copy(speech, speechAt, frame, 0, frame.Length);
                speechAt += frame.Length;
                Hand(frame, true);
            }
            else
            {
                processor.captureEnabled = false;
                Hand(new float[processor.samplingRate / 50 * processor.channels], false);
            }
        }
    }

    private void Hand(float[] frame, bool transmitting)
    {
        if (!shortFrames) { processor.ProcessedFrame(frame, transmitting); return; }
        var pcm = new short[frame.Length];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(Mathf.Clamp(frame[i], -1f, 1f) * 32767f);
        processor.ProcessedFrame(pcm, transmitting);
    }

    // In a room, the talking flag of the player's own game reaches their avatar in the others.
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) stream.SendNext(isTalking);
        else talkUntil = (isTalking = (bool)stream.ReceiveNext()) ? float.PositiveInfinity : 0f;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (clip) Destroy(clip);
    }
}

public partial class TTSVoice : MonoBehaviour
{
    public Speech[] voices;
    internal bool isSpeaking;
    private Coroutine speaking;
    private AudioClip clip;

    // Speaks the text word by word in game time; crouching, it whispers.
    public void TTSSpeakNow(string text, bool crouch, string localeCode = null)
    {
        StopAndClearVoice();
        string[] words = (text ?? "").Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        isSpeaking = true;
        speaking = StartCoroutine(Speaking(words, crouch));
    }

    private static float WordTime(string word) => 0.15f + 0.06f * word.Length;

    private IEnumerator Speaking(string[] words, bool crouch)
    {
        PlayBuzz(words, crouch);
        foreach (string word in words)
        {
            if (!isSpeaking) yield break;
            VoiceText(word, WordTime(word));
            yield return new WaitForSeconds(WordTime(word) + 0.05f);
        }
        isSpeaking = false;
        speaking = null;
    }

    // The synthesised line as sound: a buzz for each word with a short gap after it.
    private void PlayBuzz(string[] words, bool crouch)
    {
        var source = GetComponent<AudioSource>();
        if (!source) return;
        const int rate = 16000;
        float total = 0f;
        foreach (string w in words) total += WordTime(w) + 0.05f;
        var samples = new float[(int)(total * rate)];
        int at = 0;
        foreach (string w in words)
        {
            int n = (int)(WordTime(w) * rate);
            for (int i = 0; i < n && at + i < samples.Length; i++)
                samples[at + i] = ((i * 140 / (float)rate) % 1f * 2f - 1f) * 0.3f * Mathf.Sin(Mathf.PI * i / n);
            at += n + (int)(0.05f * rate);
        }
        if (clip) Destroy(clip);
        clip = AudioClip.Create("TTS", samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        source.clip = clip;
        source.volume = crouch ? 0.4f : 1f;
        source.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VoiceText(string text, float wordTime)
    {
        var player = GetComponentInParent<PlayerAvatar>(true);
        Console.WriteLine($"[TTS] {(player ? player.playerName : name)}: {text}");
    }

    public void StopAndClearVoice()
    {
        if (speaking != null) StopCoroutine(speaking);
        speaking = null;
        isSpeaking = false;
        var source = GetComponent<AudioSource>();
        if (source && source.clip == clip && clip) source.Stop();
    }

    private void OnDestroy() { if (clip) Destroy(clip); }
}

[Serializable]
public partial class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float Pitch = 1f;
    // The source this sound's settings (mixer route) come from, if any.
    public AudioSource Source;

    // Plays one of the clips at the point on a temporary source, gone once it has played.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        if (!clip) return null;
        var go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        if (Source) source.outputAudioMixerGroup = Source.outputAudioMixerGroup;
        source.spatialBlend = 1f;
        source.maxDistance = 15f * falloffMultiplier;
        source.volume = Volume * volumeMultiplier;
        source.pitch = Pitch;
        source.clip = clip;
        source.Play();
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.05f, Pitch) + 0.1f);
        return source;
    }
}

// The audio listener, on the local player's camera.
public partial class AudioListenerFollow : MonoBehaviour
{
    public static AudioListenerFollow instance;
    private void OnEnable() => instance = this;
    private void OnDisable() { if (instance == this) instance = null; }
}

// Muffles its source while a wall stands between it and the listener.
public partial class AudioLowPassLogic : MonoBehaviour
{
    // Set: the source and filter are looked up again at the next Setup.
    internal bool Fetch;
    private AudioSource source;
    private AudioLowPassFilter filter;
    private static readonly int Walls = LayerMask.GetMask("Wall");

    public void Setup()
    {
        if (Fetch || !source) { source = GetComponent<AudioSource>(); filter = GetComponent<AudioLowPassFilter>(); Fetch = false; }
    }

    private void Update()
    {
        if (!filter || !AudioListenerFollow.instance) return;
        bool blocked = Physics.Linecast(AudioListenerFollow.instance.transform.position, transform.position, Walls);
        filter.cutoffFrequency = blocked ? 1500f : 22000f;
    }
}
