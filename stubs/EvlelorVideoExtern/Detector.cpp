// A small working replacement of the native EvlelorVideoExtern library: its detector and tracker side,
// as src/NativeDetector.cs declares and reads it. Detection uses Debian's OpenCV Haar cascades
// (opencv-data): class 0 bodies, class 1 faces, class 2 plates. Tracking keeps a track's id while its
// box overlaps (IoU) the same class's box in the next frame. Track ids start at kFirstTrackId, a range
// that the plug-in's own ids (manual tracks and splits, from 11 upwards) never reach. Every returned
// string is owned here (the caller reads it with Marshal.PtrToStringAnsi and frees nothing); it stays
// valid until the same thread calls the same entry point again.
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>
#include <opencv2/objdetect.hpp>

#include <algorithm>
#include <cstdio>
#include <exception>
#include <mutex>
#include <string>
#include <vector>

#define EXPORT extern "C" __attribute__((visibility("default")))

namespace
{
	// The value of the plug-in's StringTable.GetString115(): VideoProcessor.LoadDetector counts the
	// detector as loaded only when the LoadDnnModel message contains it.
	const char* const kLoadedMarker = "S115";
	// Where the cascades are looked for when the model folder given to Init holds none.
	const char* const kDefaultCascadeDir = "/usr/share/opencv4/haarcascades";
	// Indexed by class.
	const char* const kCascadeFiles[3] = {
		"haarcascade_fullbody.xml", "haarcascade_frontalface_alt.xml", "haarcascade_russian_plate_number.xml" };
	// The network input the analysis loops build: CvDnn.BlobFromImage(frame, 1/255, 640x640, swapRB).
	const int kBlobSide = 640;
	// Frames are searched at most this large on their longer side.
	const int kSearchSide = 640;
	const double kMinOverlap = 0.2;
	const int kFirstTrackId = 1000000;

	struct Box
	{
		cv::Rect rect;
		int cls;
		int trackId;
	};

	struct Track
	{
		int id;
		int cls;
		cv::Rect rect;
		int missed;
	};

	struct Detector
	{
		std::mutex lock;
		cv::CascadeClassifier cascades[3];
		bool loaded = false;
		std::string folder;
		std::string error;
		std::vector<Track> tracks;
		int lastId = kFirstTrackId - 1;
		// Frames a track is kept without a matching box: one second at the rate SetFPS gives.
		int keepFrames = 5;
	};

	bool FileExists(const std::string& path)
	{
		FILE* f = std::fopen(path.c_str(), "rb");
		if (f != nullptr)
		{
			std::fclose(f);
		}
		return f != nullptr;
	}

	std::string CascadeFolder(const char* modelPath)
	{
		if (modelPath != nullptr && modelPath[0] != '\0' && FileExists(std::string(modelPath) + "/" + kCascadeFiles[1]))
		{
			return modelPath;
		}
		return kDefaultCascadeDir;
	}

	double Overlap(const cv::Rect& a, const cv::Rect& b)
	{
		double inter = (a & b).area();
		double uni = a.area() + b.area() - inter;
		return uni > 0 ? inter / uni : 0;
	}

	// Boxes in the gray image, scaled by (sx, sy) into frame pixels and clipped to the frame.
	std::vector<Box> Find(Detector& d, const cv::Mat& gray, double sx, double sy, int width, int height)
	{
		cv::Mat equalized;
		cv::equalizeHist(gray, equalized);
		const cv::Size minSizes[3] = { cv::Size(32, 64), cv::Size(24, 24), cv::Size(48, 16) };
		std::vector<Box> boxes;
		for (int cls = 0; cls < 3; cls++)
		{
			std::vector<cv::Rect> found;
			d.cascades[cls].detectMultiScale(equalized, found, 1.1, 4, 0, minSizes[cls]);
			for (const cv::Rect& r : found)
			{
				cv::Rect scaled(cv::Point(cvRound(r.x * sx), cvRound(r.y * sy)),
					cv::Point(cvRound(r.br().x * sx), cvRound(r.br().y * sy)));
				scaled &= cv::Rect(0, 0, width, height);
				if (scaled.area() > 0)
				{
					boxes.push_back(Box{ scaled, cls, -1 });
				}
			}
		}
		return boxes;
	}

	// Gives each box a track id: the best-overlapping track of its class keeps its id, other boxes
	// start new tracks; tracks unmatched for more than keepFrames frames end.
	void Follow(Detector& d, std::vector<Box>& boxes)
	{
		struct Pair { double overlap; size_t track; size_t box; };
		std::vector<Pair> pairs;
		for (size_t t = 0; t < d.tracks.size(); t++)
		{
			for (size_t b = 0; b < boxes.size(); b++)
			{
				double overlap = Overlap(d.tracks[t].rect, boxes[b].rect);
				if (d.tracks[t].cls == boxes[b].cls && overlap >= kMinOverlap)
				{
					pairs.push_back(Pair{ overlap, t, b });
				}
			}
		}
		std::sort(pairs.begin(), pairs.end(), [](const Pair& x, const Pair& y) { return x.overlap > y.overlap; });
		std::vector<bool> trackUsed(d.tracks.size(), false);
		for (const Pair& p : pairs)
		{
			if (!trackUsed[p.track] && boxes[p.box].trackId < 0)
			{
				trackUsed[p.track] = true;
				boxes[p.box].trackId = d.tracks[p.track].id;
				d.tracks[p.track].rect = boxes[p.box].rect;
				d.tracks[p.track].missed = 0;
			}
		}
		std::vector<Track> kept;
		for (size_t t = 0; t < d.tracks.size(); t++)
		{
			if (trackUsed[t] || ++d.tracks[t].missed <= d.keepFrames)
			{
				kept.push_back(d.tracks[t]);
			}
		}
		for (Box& b : boxes)
		{
			if (b.trackId < 0)
			{
				b.trackId = ++d.lastId;
				kept.push_back(Track{ b.trackId, b.cls, b.rect, 0 });
			}
		}
		d.tracks = kept;
	}

	// Entries "x1,y1,x2,y2,class,trackId,forced" joined by ';', as NativeDetector parses them.
	const char* Format(std::string& out, const std::vector<Box>& boxes)
	{
		out.clear();
		char entry[96];
		for (const Box& b : boxes)
		{
			std::snprintf(entry, sizeof(entry), "%s%d,%d,%d,%d,%d,%d,0", out.empty() ? "" : ";",
				b.rect.x, b.rect.y, b.rect.br().x, b.rect.br().y, b.cls, b.trackId);
			out += entry;
		}
		return out.c_str();
	}

	// Gray image of the caller's BGR frame, at most kSearchSide on its longer side.
	cv::Mat GrayFromFrame(unsigned char* data, int width, int height)
	{
		cv::Mat gray;
		cv::cvtColor(cv::Mat(height, width, CV_8UC3, data), gray, cv::COLOR_BGR2GRAY);
		double shrink = std::min(1.0, (double)kSearchSide / std::max(width, height));
		if (shrink < 1.0)
		{
			cv::resize(gray, gray, cv::Size(), shrink, shrink, cv::INTER_AREA);
		}
		return gray;
	}

	// Gray image of the network input (planar float RGB 0..1, 640x640), resized back to the
	// width:height shape of the frame it was made from.
	cv::Mat GrayFromBlob(float* data, int width, int height)
	{
		const int plane = kBlobSide * kBlobSide;
		cv::Mat r(kBlobSide, kBlobSide, CV_32F, data);
		cv::Mat g(kBlobSide, kBlobSide, CV_32F, data + plane);
		cv::Mat b(kBlobSide, kBlobSide, CV_32F, data + 2 * plane);
		cv::Mat gray;
		cv::Mat(0.299 * r + 0.587 * g + 0.114 * b).convertTo(gray, CV_8U, 255.0);
		cv::Size shape = width >= height
			? cv::Size(kBlobSide, std::max(1, cvRound((double)kBlobSide * height / width)))
			: cv::Size(std::max(1, cvRound((double)kBlobSide * width / height)), kBlobSide);
		cv::resize(gray, gray, shape, 0, 0, cv::INTER_AREA);
		return gray;
	}

	bool Ready(Detector* d, const void* data, int width, int height)
	{
		if (!d->loaded)
		{
			// The error of Init stays the one reported.
			return false;
		}
		if (data == nullptr || width <= 0 || height <= 0)
		{
			d->error = "detection called without an image";
			return false;
		}
		return true;
	}

	// Boxes found in the gray image, in the width x height frame's pixels, with their tracks.
	std::vector<Box> FindAndFollow(Detector& d, const cv::Mat& gray, int width, int height)
	{
		std::vector<Box> boxes = Find(d, gray, (double)width / gray.cols, (double)height / gray.rows, width, height);
		Follow(d, boxes);
		return boxes;
	}

	// Runs one detection call under the detector's lock; an exception becomes the last error.
	template <typename Body>
	const char* Detection(void* instance, std::string& out, Body body)
	{
		std::vector<Box> boxes;
		Detector* d = static_cast<Detector*>(instance);
		if (d == nullptr)
		{
			return "";
		}
		std::lock_guard<std::mutex> hold(d->lock);
		try
		{
			boxes = body(*d);
		}
		catch (const std::exception& e)
		{
			d->error = e.what();
			boxes.clear();
		}
		return Format(out, boxes);
	}
}

EXPORT void* CSEvlelorVideoExternInit(const char* modelPath, char** errorMessage)
{
	static thread_local std::string message;
	Detector* d = new Detector();
	*errorMessage = nullptr;
	try
	{
		d->folder = CascadeFolder(modelPath);
		d->loaded = true;
		for (int cls = 0; cls < 3; cls++)
		{
			std::string file = d->folder + "/" + kCascadeFiles[cls];
			if (!FileExists(file) || !d->cascades[cls].load(file))
			{
				d->loaded = false;
				d->error += (d->error.empty() ? "cannot load cascade " : ", ") + file;
			}
		}
	}
	catch (const std::exception& e)
	{
		d->loaded = false;
		d->error = e.what();
	}
	if (!d->loaded)
	{
		message = d->error;
		*errorMessage = const_cast<char*>(message.c_str());
	}
	return d;
}

EXPORT const char* CSEvlelorVideoExtern_LoadDnnModel(void* instance)
{
	static thread_local std::string out;
	Detector* d = static_cast<Detector*>(instance);
	if (d == nullptr)
	{
		return "detector not created";
	}
	std::lock_guard<std::mutex> hold(d->lock);
	out = d->loaded
		? std::string(kLoadedMarker) + " cascades loaded from " + d->folder
		: "cascades not loaded: " + d->error;
	return out.c_str();
}

EXPORT void CSEvlelorVideoExternDispose(void* instance)
{
	delete static_cast<Detector*>(instance);
}

// NativeDetector.Detect passes the frame's columns where its import says rows, and its rows where
// it says cols: the third argument is the width, the fourth the height.
EXPORT const char* CSEvlelorVideoExtern_Detect(void* instance, unsigned char* imgData, int width, int height)
{
	static thread_local std::string out;
	return Detection(instance, out, [&](Detector& d) {
		std::vector<Box> boxes;
		if (Ready(&d, imgData, width, height))
		{
			boxes = FindAndFollow(d, GrayFromFrame(imgData, width, height), width, height);
		}
		return boxes;
	});
}

// Finds the boxes in the network input (in its 640x640 pixels, track id -1: nothing is tracked
// here) and hands back, in outputImg, a new cv::Mat that the caller owns (OpenCvSharp's
// Mat.FromNativePointer; its Release deletes it): a copy of the network input, laid out the same
// way (planar float RGB 0..1) so that it can go on to DetectSingleBlobTracking, with the boxes drawn.
EXPORT const char* CSEvlelorVideoExtern_DetectSingleBlobDetection(void* instance, float* imgData, cv::Mat** outputImg)
{
	static thread_local std::string out;
	*outputImg = nullptr;
	return Detection(instance, out, [&](Detector& d) {
		std::vector<Box> boxes;
		if (Ready(&d, imgData, kBlobSide, kBlobSide))
		{
			boxes = Find(d, GrayFromBlob(imgData, kBlobSide, kBlobSide), 1.0, 1.0, kBlobSide, kBlobSide);
			cv::Mat* drawn = new cv::Mat();
			cv::Mat(3 * kBlobSide, kBlobSide, CV_32F, imgData).copyTo(*drawn);
			const double colours[3][3] = { { 0, 0, 1 }, { 0, 1, 0 }, { 1, 0, 0 } };
			for (const Box& b : boxes)
			{
				for (int c = 0; c < 3; c++)
				{
					cv::Mat plane = drawn->rowRange(c * kBlobSide, (c + 1) * kBlobSide);
					cv::rectangle(plane, b.rect, cv::Scalar(colours[b.cls][c]), 1);
				}
			}
			*outputImg = drawn;
		}
		return boxes;
	});
}

// NativeDetector.TrackSingleBlob passes the frame's width and height (VideoProcessor gives
// FrameBlob.Width and Height) in the places its import names rows and cols; boxes come back in
// that frame's pixels, tracked.
EXPORT const char* CSEvlelorVideoExtern_DetectSingleBlobTracking(void* instance, float* imgData, int width, int height)
{
	static thread_local std::string out;
	return Detection(instance, out, [&](Detector& d) {
		std::vector<Box> boxes;
		if (Ready(&d, imgData, width, height))
		{
			boxes = FindAndFollow(d, GrayFromBlob(imgData, width, height), width, height);
		}
		return boxes;
	});
}

// The tracks kept now, each with the box it last matched.
EXPORT const char* CSEvlelorObjectGetAllTracks(void* instance)
{
	static thread_local std::string out;
	std::vector<Box> boxes;
	Detector* d = static_cast<Detector*>(instance);
	if (d == nullptr)
	{
		return "";
	}
	std::lock_guard<std::mutex> hold(d->lock);
	for (const Track& t : d->tracks)
	{
		boxes.push_back(Box{ t.rect, t.cls, t.id });
	}
	return Format(out, boxes);
}

// "wanted,max": the wanted id when that track is kept now (else -1) and the highest id given so
// far. The tracker's other settings are fixed here, so the last three arguments are not used.
EXPORT const char* CSEvlelorObjectGetIdByTrack(void* instance, int track_id_wanted, int overlap_method, int iou_threshold, int disolve_over_frames, int prune_over_x_frames)
{
	static thread_local std::string out;
	Detector* d = static_cast<Detector*>(instance);
	if (d == nullptr)
	{
		return "";
	}
	std::lock_guard<std::mutex> hold(d->lock);
	int found = -1;
	for (const Track& t : d->tracks)
	{
		if (t.id == track_id_wanted)
		{
			found = t.id;
		}
	}
	out = std::to_string(found) + "," + std::to_string(d->lastId);
	return out.c_str();
}

EXPORT void CSEvlelorVideoExternSetFPS(void* instance, int fps)
{
	Detector* d = static_cast<Detector*>(instance);
	if (d != nullptr)
	{
		std::lock_guard<std::mutex> hold(d->lock);
		d->keepFrames = std::max(1, fps);
	}
}

// Ends every track; ids go on counting, so later objects never take an earlier id.
EXPORT void CSEvlelorVideoExternResetTracks(void* instance)
{
	Detector* d = static_cast<Detector*>(instance);
	if (d != nullptr)
	{
		std::lock_guard<std::mutex> hold(d->lock);
		d->tracks.clear();
	}
}

// The last error (an empty string when there was none).
EXPORT const char* CSEvlelorObjectGetExceptionErrors(void* instance)
{
	static thread_local std::string out;
	Detector* d = static_cast<Detector*>(instance);
	if (d == nullptr)
	{
		return "detector not created";
	}
	std::lock_guard<std::mutex> hold(d->lock);
	out = d->error;
	return out.c_str();
}
