/*
 * Waits for the FMOD core system, then tries each DSP buffer size in bufferSizes in order and
 * keeps the first one that passes a frame-time check after waitTimePerTest seconds. If setting a
 * size fails, or no size passes, the search stops and the last applied setting remains.
 */
using FMODUnity;
using System.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class FMODAutoBufferTuner : MonoBehaviour
{
    public int[] bufferSizes = new int[] { 256, 515, 1024, 2048 };
    public int numBuffers = 4;
    public float maxDeltaTimeMs = 30f; // предельный лимит задержки между кадрами
    public float waitTimePerTest = 2f;
    public bool verbose = true;

    private bool tuningComplete = false;

    IEnumerator Start()
    {
        yield return new WaitUntil(() => RuntimeManager.CoreSystem.hasHandle());

        if (verbose) Debug.Log("[FMOD Tuner] Начинаем автонастройку буфера...");

        foreach (var bufferSize in bufferSizes)
        {
            if (RuntimeManager.CoreSystem.setDSPBufferSize((uint)bufferSize, numBuffers) != FMOD.RESULT.OK) break;

            if (verbose) Debug.Log($"[FMOD Tuner] Тестируем: {bufferSize} x {numBuffers}");
            yield return new WaitForSeconds(waitTimePerTest); // подождать FMOD обновление

            if (!DetectAudioGlitch(bufferSize))
            {
                if (verbose)
                {
                    RuntimeManager.CoreSystem.getDSPBufferSize(out uint finalBufferSize, out int finalBufferCount);
                    Debug.Log($"[FMOD] ✅ Установлены: DSP Buffer = {finalBufferSize} samples x {finalBufferCount} buffers");
                }
                tuningComplete = true;
                break;
            }
        }

        if (!tuningComplete)
        {
            Debug.LogWarning("[FMOD Tuner] ❗ Не удалось найти оптимальные параметры — оставлены последние");
        }
    }

    bool DetectAudioGlitch(int bufferSize)
    {
        RuntimeManager.CoreSystem.getSoftwareFormat(out int samplerate, out FMOD.SPEAKERMODE speakerMode, out int rawSpeakers);
        // Buffer length in milliseconds; e.g. 1024 samples at 48000 Hz is about 21.3 ms, and with
        // 4 buffers the window is about 85.3 ms.
        float frameTimeMs = bufferSize * 1000f / samplerate;
        float bufferWindow = frameTimeMs * numBuffers;

        // Проверка: если фрейм долгий → вероятной задержка/щелчок
        float deltaTime = Time.deltaTime * 1000f;
        if (verbose) Debug.Log($"[FMOD Tuner] deltaTime: {deltaTime:F2}ms vs bufferWindow: {bufferWindow:F2}ms");

        // A glitch is assumed when the current frame's duration exceeds the window or
        // maxDeltaTimeMs; e.g. a 16 ms frame passes both checks, while a 40 ms frame fails the 30
        // ms limit. Only the single frame at check time is measured.
        return deltaTime > bufferWindow || deltaTime > maxDeltaTimeMs;
    }
}
