/*
 * Defines the request used to save a render to history, the shape of a stored history entry, a
 * panel startup state machine, and helpers that choose a provider and model. PanelStartupState
 * expects Begin first, and the generation it returns must be passed to Ready or Fail so that
 * results from an older startup attempt are ignored. CheckDeadline is polled to fail an opening
 * that has run for 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoFrame.Plugin.Core
{
    public sealed record SaveRenderHistoryRequest (
        string JobId,
        string FileName,
        string DataBase64,
        string ProviderLabel,
        string ModelLabel,
        string AspectLabel,
        string InputMeta,
        string Prompt,
        string? DocumentName = null,
        string? DocumentPath = null,
        string? DocumentKey = null,
        decimal? EstimatedProviderCostUsd = null,
        decimal? ActualProviderCostUsd = null,
        int? EstimatedCredits = null,
        string? AccountKey = null
    );

    public sealed record RenderHistoryItem (
        string Id,
        string JobId,
        string FileName,
        DateTimeOffset CreatedAt,
        string ProviderLabel,
        string ModelLabel,
        string AspectLabel,
        string InputMeta,
        string Prompt,
        string? DocumentName,
        string? DocumentPath,
        string? DocumentKey,
        decimal? EstimatedProviderCostUsd,
        decimal? ActualProviderCostUsd,
        int? EstimatedCredits,
        long ByteSize,
        string? ContentType,
        string DataUrl
    );

    public enum PanelStartupStatus
    {
        NotStarted,
        Opening,
        Ready,
        Failed,
        Unresponsive
    }

    public sealed class PanelStartupState
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private DateTimeOffset _startedAt;

        public int Generation { get; private set; }
        public PanelStartupStatus Status { get; private set; }
        public bool HasOpened { get; private set; }

        /// <summary>
        /// Each call starts a new attempt: the first call returns 1 and the next returns 2, which
        /// makes any pending result for attempt 1 stale.
        /// </summary>
        public int Begin(DateTimeOffset now)
        {
            _startedAt = now;
            Status = PanelStartupStatus.Opening;
            HasOpened = false;
            return ++Generation;
        }

        public bool Ready(int generation)
        {
            // Only the current attempt can become Ready, and only while it is still opening, so a
            // late Ready after a timeout returns false.
            if (generation != Generation || Status != PanelStartupStatus.Opening) return false;
            Status = PanelStartupStatus.Ready;
            HasOpened = true;
            return true;
        }

        public bool Fail(int generation, bool unresponsive)
        {
            // A failure can replace Opening or Ready, but an existing Failed or Unresponsive
            // status is kept, so only the first failure of an attempt counts.
            if (generation != Generation || Status is PanelStartupStatus.Failed or PanelStartupStatus.Unresponsive) return false;
            Status = unresponsive ? PanelStartupStatus.Unresponsive : PanelStartupStatus.Failed;
            return true;
        }

        public bool CheckDeadline(DateTimeOffset now)
        {
            // For example, after Begin at 0 s, a poll at 30 s marks the attempt Failed and returns
            // true, and later polls return false.
            return Status == PanelStartupStatus.Opening && (now - _startedAt) >= Timeout && Fail(Generation, unresponsive: false);
        }
    }

    public static class ProviderCatalog
    {
        public static ProviderDescriptor? FirstImageToImageProvider(IEnumerable<ProviderDescriptor> providers)
        {
            return providers.FirstOrDefault(provider => provider.Enabled && provider.Capabilities.ImageToImage);
        }

        public static ProviderModelDescriptor? ResolveModel(ProviderDescriptor provider, string? modelId)
        {
            if (provider.Models.Count == 0) return null;
            // The chosen id is not checked again, so a disabled or unknown id yields null instead
            // of another model.
            var resolvedModelId = !string.IsNullOrWhiteSpace(modelId)
                ? modelId
                : provider.DefaultModelId ?? provider.Models[0].Id;
            return provider.Models.FirstOrDefault(model => model.Enabled && model.Id == resolvedModelId);
        }
    }
}
