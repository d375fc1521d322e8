/*
 * Begin checks a target against the signed transaction and refuses if the journal or staging path
 * is taken. It then writes the journal entry and returns a staging path for the caller to fill.
 * Recover reads a leftover journal, checks it the same way, and deletes the staging file and then
 * the journal. Validate ties each entry to the owner, proof and targets and keeps every path
 * inside the installation boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DayZUpdater.Core;

namespace FenbeRix.Services;

/// <summary>
/// Durable record of a temporary assembly file for a signed transaction,
/// so that an interrupted assembly can be cleaned up.
/// </summary>
internal sealed class AssemblyJournal(InstallationState state, InstallCache.Owner owner,
    string proof, IReadOnlySet<string> targets)
{
    private const string JournalName = "assembly-v1.json";
    private InstallationState state = state;
    private InstallCache.Owner owner = owner;
    private string proof = proof;
    private readonly IReadOnlySet<string> targets = targets;
    private TrialInstallBoundary Boundary => new(state.Root);
    internal string Begin(string target)
    {
        var entry = new Entry(owner, proof, target, Guid.NewGuid());
        var staging = Validate(entry);
        var journal = state.PathInState(JournalName);
        Boundary.RequirePath(journal);
        if (File.Exists(journal) || Directory.Exists(journal) || File.Exists(staging) || Directory.Exists(staging))
            throw new InvalidDataException("Путь журнала сборки уже занят.");

        // The journal is written before the staging path is returned, so an interrupted assembly
        // still leaves a record Recover can find.
        state.WriteState(JournalName, Format.Write(entry));
        return staging;
    }

    internal void Recover()
    {
        var journal = state.PathInState(JournalName);
        Boundary.RequirePath(journal);
        if (!File.Exists(journal))
        {
            if (Directory.Exists(journal))
                throw new InvalidDataException("Путь журнала сборки занят каталогом.");
            // No journal means nothing was left behind, so recovery does nothing.
            return;
        }

        var entry = Format.Read<Entry>(File.ReadAllBytes(journal));
        var staging = Validate(entry);
        Boundary.RequirePath(staging);
        if (Directory.Exists(staging))
            throw new InvalidDataException("Путь временного файла сборки занят каталогом.");
        // The staging file is deleted first, so the journal is removed only after the file it
        // names.
        LocalFiles.Delete(staging, "recover transaction assembly staging");
        Boundary.RequirePath(journal);
        LocalFiles.Delete(journal, "complete assembly journal");
    }

    private string Validate(Entry entry)
    {
        // An entry from another owner or proof, with an empty Guid, or naming a target outside the
        // set is rejected and deletes nothing.
        if (entry.Owner != owner || entry.Proof != proof ||
            entry.Temporary == Guid.Empty || !targets.Contains(entry.Target))
            throw new InvalidDataException("Временная сборка не соответствует подписанной транзакции.");
        Boundary.RequirePath(SafePath.Resolve(state.Root, entry.Target));
        // Both Guids are formatted with N, 32 hex digits without hyphens, giving assembly-<32
        // hex>-<32 hex>.tmp.
        var path = state.PathInState($"assembly-{owner.Id:N}-{entry.Temporary:N}.tmp");
        Boundary.RequirePath(path);
        return path;
    }

    private sealed record Entry(InstallCache.Owner Owner, string Proof,
        string Target, Guid Temporary);
}
