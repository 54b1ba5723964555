using System;

namespace dalnebex.Connect.Protocols.Tracking;

/// <summary>One tracked pose: position and orientation quaternion. Invalid means no pose in this frame.</summary>
internal struct TrackedPose
{
	public bool Valid;
	public double Quality;
	public double X, Y, Z;
	public double Qx, Qy, Qz, Qw;
	/// <summary>
	/// Valid stays false. Qw = 1 makes the unused orientation the identity quaternion instead of an
	/// all-zero one.
	/// </summary>
	public static TrackedPose Invalid => new() { Qw = 1, Quality = -1 };
}

/// <summary>One flystick: a pose with buttons and a 2D stick.</summary>
internal struct TrackedFlystick
{
	public TrackedPose Pose;
	public bool Present;
	public uint Buttons;
	public int ButtonCount;
	public double JoyX, JoyY;
	public static TrackedFlystick Empty => new() { Pose = TrackedPose.Invalid };
}

/// <summary>NatNet parse target. The worker owns a receive and a process instance plus a lock-protected shared one, so the hot path allocates nothing.</summary>
internal sealed class TrackingFrame
{
	public TrackedPose[] Bodies { get; }
	public TrackedFlystick[] Flysticks { get; }
	public uint FrameCounter;
	public bool HasFrameCounter;
	public double Timestamp = -1;
	public int IgnoredIds;
	public bool Recognized;
	/// <summary>A flystick's buttons and analog channel could not be determined:
	/// consumers keep their last values, exactly like an invalid body.</summary>
	public bool FlystickInputsUnknown;

	public TrackingFrame(int bodyCapacity, int flystickCapacity)
	{
		// Negative capacities yield empty arrays instead of throwing.
		Bodies = new TrackedPose[Math.Max(0, bodyCapacity)];
		Flysticks = new TrackedFlystick[Math.Max(0, flystickCapacity)];
		// Filling with Invalid and Empty means a fresh frame never holds default poses with Qw =
		// 0.
		Reset();
	}

	public void Reset()
	{
		FrameCounter = 0;
		HasFrameCounter = false;
		Timestamp = -1;
		IgnoredIds = 0;
		Recognized = false;
		FlystickInputsUnknown = false;
		Array.Fill(Bodies, TrackedPose.Invalid);
		Array.Fill(Flysticks, TrackedFlystick.Empty);
	}

	public void CopyTo(TrackingFrame target)
	{
		target.FrameCounter = FrameCounter;
		target.HasFrameCounter = HasFrameCounter;
		target.Timestamp = Timestamp;
		target.IgnoredIds = IgnoredIds;
		target.Recognized = Recognized;
		target.FlystickInputsUnknown = FlystickInputsUnknown;
		// Span copies throw if the target arrays are shorter, so a target's capacities must be at
		// least this frame's.
		Bodies.AsSpan().CopyTo(target.Bodies);
		Flysticks.AsSpan().CopyTo(target.Flysticks);
	}

	/// <summary>Worker-side staging: poses from every group are always usable; a group with unknown
	/// flystick identities keeps its predecessor's buttons and analog values.</summary>
	public void MergeInto(TrackingFrame target)
	{
		// Known inputs take the plain copy. Otherwise only flystick poses move, while Present,
		// Buttons, ButtonCount and the stick axes keep the target's previous values.
		if (!FlystickInputsUnknown) { CopyTo(target); return; }
		target.FrameCounter = FrameCounter;
		target.HasFrameCounter = HasFrameCounter;
		target.Timestamp = Timestamp;
		target.IgnoredIds = IgnoredIds;
		target.Recognized = Recognized;
		target.FlystickInputsUnknown = true;
		Bodies.AsSpan().CopyTo(target.Bodies);
		for (int i = 0; i < Flysticks.Length; i++)
			target.Flysticks[i].Pose = Flysticks[i].Pose;
	}
}
