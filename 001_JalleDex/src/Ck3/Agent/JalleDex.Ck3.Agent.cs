/*
 * Declares two immutable records: a plan carrying process, handle and address values, three
 * expected-byte arrays and a list of nodes, and a node holding per-entry addresses and two numeric
 * keys.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace JalleDex.Ck3.Agent;

/// <summary>
/// Record equality compares the three byte arrays and Nodes by reference, so two plans holding
/// equal bytes in separate arrays are not equal.
/// </summary>
public sealed record AgentArcheryPlan(
    uint OwnerPid,
    uint ActivityHandle,
    ulong OwnerStarted,
    ulong Token,
    ulong Activity,
    uint PhaseIndex,
    uint VtableBytes,
    ulong PhaseDefinition,
    ulong OriginalVtable,
    ulong OriginalSelect,
    ulong BuildCandidates,
    ulong ExecuteChild,
    ulong DatabaseGlobal,
    ulong Database,
    IReadOnlyList<AgentArcheryNode> Nodes,
    byte[] SelectExpect,
    byte[] BuildExpect,
    byte[] ChildExpect,
    ulong OwnerLease,
    uint Protocol);

/// <summary>
/// Every member is a value type, so equality and hashing compare all six fields by value.
/// </summary>
public sealed record AgentArcheryNode(
    ulong Selector,
    ulong CandidateBuilder,
    ulong Children,
    ulong SaveEffect,
    uint Place,
    uint SaveKey);
