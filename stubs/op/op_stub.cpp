// Stand-in for the OP engine (op_c_api_x64.dll), a Windows-only native library this machine cannot
// have. Built on non-Windows machines as libop_c_api_x64.so and loaded by Mono in its place. It is
// written from what DesktopAutomation's callers need (see op-contract.md in the project's shared
// notes), not from the engine: it does the real work on the image it is given. Pictures are decoded
// by Debian's libstb; windows are X11 windows captured with XGetImage.
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stb/stb_image.h>

#include <algorithm>
#include <cmath>
#include <cstdint>
#include <cstdio>
#include <cstring>
#include <map>
#include <mutex>
#include <string>
#include <vector>

namespace {

using u16 = std::u16string;
constexpr size_t MaxResults = 1800;

struct Glyph {
    u16 label;
    int h = 0, w = 0, n = 0;           // points per column, columns, set points
    std::vector<uint8_t> bits;         // bit column*h+row, least significant first
    bool at(int x, int y) const { int i = x * h + y; return (bits[i >> 3] >> (i & 7)) & 1; }
};

struct Picture {
    int w = 0, h = 0;
    std::vector<uint32_t> rgb;
    std::vector<uint8_t> used;         // 0 where the pixel is transparent
};

struct Engine {
    int width = 0, height = 0;
    std::vector<uint32_t> rgb;         // 0xRRGGBB, row-major, top-down
    std::map<int, std::vector<Glyph>> dicts;
    int active = 0;
    std::map<u16, Picture> pictures;
    u16 out;
    Window window = 0;
    std::string display;
    std::vector<uint8_t> capture;
    std::vector<Glyph>& dict() { return dicts[active]; }
};

struct Hit { int x, y, index; };

const char16_t* give(Engine* e, const u16& text) { e->out = text; return e->out.c_str(); }

u16 num(long value) { auto s = std::to_string(value); return u16(s.begin(), s.end()); }

std::vector<u16> split(const u16& text, char16_t separator) {
    std::vector<u16> parts;
    size_t start = 0;
    for (size_t i = 0; i <= text.size(); i++)
        if (i == text.size() || text[i] == separator) { parts.push_back(text.substr(start, i - start)); start = i + 1; }
    return parts;
}

int hexDigit(char16_t c) {
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

bool parseInt(const u16& text, int& value) {
    if (text.empty() || text.size() > 9) return false;
    value = 0;
    for (auto c : text) { if (c < '0' || c > '9') return false; value = value * 10 + (c - '0'); }
    return true;
}

bool parseRgb(const u16& text, uint32_t& value) {
    if (text.size() != 6) return false;
    value = 0;
    for (auto c : text) { int d = hexDigit(c); if (d < 0) return false; value = value << 4 | d; }
    return true;
}

// ---- colours ------------------------------------------------------------------------------

struct ColorItem { int c[3], d[3]; };

bool parseColors(const char16_t* text, double sim, std::vector<ColorItem>& items) {
    if (!text) return false;
    int slack = (int)std::lround((1.0 - sim) * 255);
    for (auto& part : split(text, u'|')) {
        uint32_t center = 0, deviation = 0;
        auto dash = part.find(u'-');
        if (!parseRgb(part.substr(0, dash), center)) return false;
        if (dash != u16::npos && !parseRgb(part.substr(dash + 1), deviation)) return false;
        ColorItem item{};
        for (int k = 0; k < 3; k++) {
            item.c[k] = (center >> (16 - 8 * k)) & 255;
            item.d[k] = ((deviation >> (16 - 8 * k)) & 255) + slack;
        }
        items.push_back(item);
    }
    return !items.empty();
}

bool matches(const std::vector<ColorItem>& items, uint32_t pixel) {
    for (auto& item : items) {
        bool ok = true;
        for (int k = 0; k < 3 && ok; k++) ok = std::abs((int)((pixel >> (16 - 8 * k)) & 255) - item.c[k]) <= item.d[k];
        if (ok) return true;
    }
    return false;
}

struct Area { int l, t, r, b; int w() const { return r - l; } int h() const { return b - t; } };

bool clip(Engine* e, int l, int t, int r, int b, Area& area) {
    area = {std::max(l, 0), std::max(t, 0), std::min(r, e->width), std::min(b, e->height)};
    return area.w() > 0 && area.h() > 0;
}

// Mask of the area: 1 where the pixel matches the colour list.
std::vector<uint8_t> mask(Engine* e, const Area& a, const std::vector<ColorItem>& items) {
    std::vector<uint8_t> m(a.w() * a.h());
    for (int y = 0; y < a.h(); y++)
        for (int x = 0; x < a.w(); x++) m[y * a.w() + x] = matches(items, e->rgb[(a.t + y) * e->width + a.l + x]);
    return m;
}

// Orders hits as the session's OrderSearchResults does for each direction.
void order(std::vector<Hit>& hits, const Area& a, int dir) {
    auto center = [&](const Hit& h) {
        long x = 2L * (h.x - a.l) - a.w() + 1, y = 2L * (h.y - a.t) - a.h() + 1;
        return x * x + y * y;
    };
    std::stable_sort(hits.begin(), hits.end(), [&](const Hit& p, const Hit& q) {
        switch (dir) {
        case 1: if (p.y != q.y) return p.y > q.y; if (p.x != q.x) return p.x < q.x; break;
        case 2: if (p.y != q.y) return p.y < q.y; if (p.x != q.x) return p.x > q.x; break;
        case 3: if (p.y != q.y) return p.y > q.y; if (p.x != q.x) return p.x > q.x; break;
        case 4: if (center(p) != center(q)) return center(p) < center(q); if (p.y != q.y) return p.y < q.y; if (p.x != q.x) return p.x < q.x; break;
        case 5: if (p.x != q.x) return p.x < q.x; if (p.y != q.y) return p.y < q.y; break;
        case 6: if (p.x != q.x) return p.x > q.x; if (p.y != q.y) return p.y < q.y; break;
        case 7: if (p.x != q.x) return p.x < q.x; if (p.y != q.y) return p.y > q.y; break;
        case 8: if (p.x != q.x) return p.x > q.x; if (p.y != q.y) return p.y > q.y; break;
        default: if (p.y != q.y) return p.y < q.y; if (p.x != q.x) return p.x < q.x; break;
        }
        return p.index < q.index;
    });
}

u16 joinHits(const std::vector<Hit>& hits, bool indexed) {
    u16 text;
    for (size_t i = 0; i < hits.size() && i < MaxResults; i++) {
        if (i) text += u'|';
        if (indexed) text += num(hits[i].index) + u',';
        text += num(hits[i].x) + u',' + num(hits[i].y);
    }
    return text;
}

// ---- glyphs -------------------------------------------------------------------------------

bool validLabel(const u16& label) {
    if (label.empty() || label.size() > 7) return false;
    for (auto c : label) if (c == u'$' || c == u'\r' || c == u'\n' || c == 0) return false;
    return true;
}

bool finish(Glyph& g) {
    if (g.h < 1 || g.h > 255 || g.w < 1 || g.w > 255 || !validLabel(g.label)) return false;
    int total = g.h * g.w;
    g.bits.resize((total + 7) / 8);
    if (total % 8) g.bits.back() &= (uint8_t)((1 << (total % 8)) - 1);
    g.n = 0;
    for (auto b : g.bits) g.n += __builtin_popcount(b);
    return g.n > 0;
}

// Reads "label$H,W,N$HEX" or the Damo form "HEX$label$a.b.N$H".
bool parseGlyph(const u16& text, Glyph& g) {
    auto parts = split(text, u'$');
    if (parts.size() == 3) {
        auto size = split(parts[1], u',');
        int n = 0;
        if (size.size() != 3 || !parseInt(size[0], g.h) || !parseInt(size[1], g.w) || !parseInt(size[2], n)) return false;
        g.label = parts[0];
        auto& hex = parts[2];
        if (g.h < 1 || g.w < 1 || g.h > 255 || g.w > 255 || hex.size() != (size_t)(g.h * g.w + 7) / 8 * 2) return false;
        g.bits.assign(hex.size() / 2, 0);
        for (size_t i = 0; i < hex.size(); i += 2) {
            int high = hexDigit(hex[i]), low = hexDigit(hex[i + 1]);
            if (high < 0 || low < 0) return false;
            g.bits[i / 2] = (uint8_t)(high << 4 | low);
        }
        return finish(g) && g.n == n;
    }
    if (parts.size() == 4) {
        if (!parseInt(parts[3], g.h) || g.h < 1) return false;
        g.label = parts[1];
        auto& hex = parts[0];
        g.w = (int)(hex.size() * 4 / g.h);
        if (g.w < 1 || g.w > 255) return false;
        g.bits.assign((g.h * g.w + 7) / 8, 0);
        for (int i = 0; i < g.h * g.w; i++) {
            int digit = hexDigit(hex[i / 4]);
            if (digit < 0) return false;
            if ((digit >> (3 - i % 4)) & 1) g.bits[i >> 3] |= (uint8_t)(1 << (i & 7));
        }
        for (auto c : hex) if (hexDigit(c) < 0) return false;
        return finish(g);
    }
    return false;
}

u16 glyphText(const Glyph& g) {
    static const char digits[] = "0123456789ABCDEF";
    u16 text = g.label + u'$' + num(g.h) + u',' + num(g.w) + u',' + num(g.n) + u'$';
    for (auto b : g.bits) { text += (char16_t)digits[b >> 4]; text += (char16_t)digits[b & 15]; }
    return text;
}

// Crops the set points of a mask rectangle into a glyph; false when none is set or a side is
// over 255.
bool crop(const std::vector<uint8_t>& m, int stride, int l, int t, int r, int b, const u16& label, int padding, Glyph& g) {
    int minX = r, minY = b, maxX = -1, maxY = -1;
    for (int y = t; y < b; y++)
        for (int x = l; x < r; x++)
            if (m[y * stride + x]) { minX = std::min(minX, x); maxX = std::max(maxX, x); minY = std::min(minY, y); maxY = std::max(maxY, y); }
    if (maxX < 0) return false;
    g.label = label;
    g.w = maxX - minX + 1 + 2 * padding;
    g.h = maxY - minY + 1 + 2 * padding;
    if (g.w > 255 || g.h > 255) return false;
    g.bits.assign((g.w * g.h + 7) / 8, 0);
    for (int x = minX; x <= maxX; x++)
        for (int y = minY; y <= maxY; y++)
            if (m[y * stride + x]) {
                int i = (x - minX + padding) * g.h + y - minY + padding;
                g.bits[i >> 3] |= (uint8_t)(1 << (i & 7));
            }
    return finish(g);
}

// Half-open runs of true cells.
std::vector<std::pair<int, int>> runs(const std::vector<bool>& occupied) {
    std::vector<std::pair<int, int>> result;
    for (int i = 0, n = (int)occupied.size(); i < n;) {
        if (!occupied[i]) { i++; continue; }
        int start = i;
        while (i < n && occupied[i]) i++;
        result.push_back({start, i});
    }
    return result;
}

struct Recognized { int x, y; const Glyph* glyph; };

// Matches the active glyphs on the colour mask, then orders them in lines.
std::vector<std::vector<Recognized>> recognize(Engine* e, const Area& a, const char16_t* color, double sim, bool& ok) {
    std::vector<ColorItem> items;
    std::vector<std::vector<Recognized>> lines;
    ok = parseColors(color, sim, items);
    auto& glyphs = e->dict();
    if (!ok || glyphs.empty()) return lines;
    int w = a.w(), h = a.h();
    auto m = mask(e, a, items);
    std::vector<int> sum((w + 1) * (h + 1));
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) sum[(y + 1) * (w + 1) + x + 1] = m[y * w + x] + sum[y * (w + 1) + x + 1] + sum[(y + 1) * (w + 1) + x] - sum[y * (w + 1) + x];
    std::vector<std::vector<std::pair<int, int>>> points(glyphs.size());
    for (size_t k = 0; k < glyphs.size(); k++)
        for (int x = 0; x < glyphs[k].w; x++)
            for (int y = 0; y < glyphs[k].h; y++) if (glyphs[k].at(x, y)) points[k].push_back({x, y});
    std::vector<uint8_t> taken(w * h);
    std::vector<Recognized> found;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (size_t k = 0; k < glyphs.size(); k++) {
                auto& g = glyphs[k];
                if (g.w > w - x || g.h > h - y) continue;
                int cell = sum[(y + g.h) * (w + 1) + x + g.w] - sum[y * (w + 1) + x + g.w] - sum[(y + g.h) * (w + 1) + x] + sum[y * (w + 1) + x];
                if (cell == 0 || std::min(cell, g.n) < sim * std::max(cell, g.n)) continue;
                int both = 0;
                bool free = true;
                for (auto& p : points[k]) {
                    int i = (y + p.second) * w + x + p.first;
                    if (taken[i]) { free = false; break; }
                    both += m[i];
                }
                if (!free || both < sim * (g.n + cell - both)) continue;
                for (auto& p : points[k]) taken[(y + p.second) * w + x + p.first] = 1;
                found.push_back({a.l + x, a.t + y, &g});
                break;
            }
    std::stable_sort(found.begin(), found.end(), [](const Recognized& p, const Recognized& q) { return p.y < q.y; });
    int bottom = -1;
    for (auto& r : found) {
        if (lines.empty() || r.y >= bottom) { lines.emplace_back(); bottom = -1; }
        lines.back().push_back(r);
        bottom = std::max(bottom, r.y + r.glyph->h);
    }
    for (auto& line : lines)
        std::stable_sort(line.begin(), line.end(), [](const Recognized& p, const Recognized& q) { return p.x < q.x; });
    return lines;
}

// Every occurrence of each '|' alternative in each line, as (line, offset, alternative).
struct TextHit { size_t line; size_t offset; int index; };

std::vector<TextHit> findText(const std::vector<std::vector<Recognized>>& lines, const char16_t* text) {
    std::vector<TextHit> hits;
    auto searches = split(text ? text : u"", u'|');
    for (size_t l = 0; l < lines.size(); l++) {
        u16 ocr;
        std::vector<size_t> owner;
        for (size_t i = 0; i < lines[l].size(); i++) {
            ocr += lines[l][i].glyph->label;
            owner.resize(ocr.size(), i);
        }
        for (size_t s = 0; s < searches.size(); s++) {
            if (searches[s].empty()) continue;
            for (auto at = ocr.find(searches[s]); at != u16::npos; at = ocr.find(searches[s], at + 1))
                hits.push_back({l, owner[at], (int)s});
        }
    }
    return hits;
}

// File names are UTF-16 from the caller and UTF-8 on this machine; a surrogate pair is combined.
std::string utf8(const u16& text) {
    std::string file;
    for (size_t i = 0; i < text.size(); i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < text.size()) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) file += (char)c;
        else if (c < 0x800) { file += (char)(0xC0 | c >> 6); file += (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { file += (char)(0xE0 | c >> 12); file += (char)(0x80 | (c >> 6 & 63)); file += (char)(0x80 | (c & 63)); }
        else { file += (char)(0xF0 | c >> 18); file += (char)(0x80 | (c >> 12 & 63)); file += (char)(0x80 | (c >> 6 & 63)); file += (char)(0x80 | (c & 63)); }
    }
    return file;
}

// ---- BMP ----------------------------------------------------------------------------------

uint32_t le32(const uint8_t* p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

std::vector<uint8_t> writeBmp(int width, int height, const std::vector<uint32_t>& rgb) {
    int stride = (width * 3 + 3) & ~3;
    std::vector<uint8_t> data(54 + (size_t)stride * height);
    auto put = [&](int at, uint32_t value, int bytes) { for (int i = 0; i < bytes; i++) data[at + i] = (value >> (8 * i)) & 255; };
    data[0] = 'B'; data[1] = 'M';
    put(2, (uint32_t)data.size(), 4); put(10, 54, 4); put(14, 40, 4); put(18, width, 4); put(22, height, 4);
    put(26, 1, 2); put(28, 24, 2);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) put(54 + (height - 1 - y) * stride + x * 3, rgb[y * width + x], 3);
    return data;
}

// ---- X11 ----------------------------------------------------------------------------------

std::mutex xLock;
int ignoreErrors(Display*, XErrorEvent*) { return 0; }

struct XSession {
    std::lock_guard<std::mutex> guard{xLock};
    Display* display = XOpenDisplay(nullptr);
    XErrorHandler previous = XSetErrorHandler(ignoreErrors);
    ~XSession() { if (display) XCloseDisplay(display); XSetErrorHandler(previous); }
};

}  // namespace

#define OP_API extern "C" __attribute__((visibility("default")))

OP_API void* OpCreate() { return new Engine(); }

OP_API void OpRelease(void* handle) { delete static_cast<Engine*>(handle); }

OP_API int OpUseDict(Engine* e, int slot) { e->active = slot; return 1; }

OP_API int OpClearDict(Engine* e, int slot) { e->dicts[slot].clear(); return 1; }

OP_API int OpGetDictCount(Engine* e, int slot) {
    auto found = e->dicts.find(slot);
    return found == e->dicts.end() ? 0 : (int)found->second.size();
}

OP_API const char16_t* OpGetDict(Engine* e, int slot, int index) {
    auto& glyphs = e->dicts[slot];
    if (index < 0 || index >= (int)glyphs.size()) return nullptr;
    return give(e, glyphText(glyphs[index]));
}

OP_API const char16_t* OpNormalizeWordDict(Engine* e, const char16_t* data, int* count) {
    Glyph g;
    *count = data && parseGlyph(data, g) ? 1 : 0;
    return give(e, *count ? glyphText(g) : u16());
}

OP_API int OpAddDict(Engine* e, int slot, const char16_t* data) {
    Glyph g;
    if (!data || !parseGlyph(data, g)) return 0;
    e->dicts[slot].push_back(g);
    return 1;
}

// Binary dictionary, format 0 (Int32 at 4 = count) or 1 (Int32 at 4 = count ^ 1).
bool readBinary(const uint8_t* data, size_t length, std::vector<Glyph>& glyphs) {
    if (length < 8 || data[1] != 0 || data[0] > 1) return false;
    int count = (int16_t)(data[2] | data[3] << 8);
    if (count < 0 || (int)le32(data + 4) != (data[0] ? (count ^ 1) : count)) return false;
    size_t offset = 8;
    for (int i = 0; i < count; i++) {
        if (length - offset < 20) return false;
        Glyph g;
        g.w = data[offset];
        g.h = data[offset + 1];
        int n = data[offset + 2] | data[offset + 3] << 8;
        for (int k = 0; k < 8; k++) {
            char16_t c = (char16_t)(data[offset + 4 + 2 * k] | data[offset + 5 + 2 * k] << 8);
            if (!c) break;
            g.label += c;
        }
        offset += 20;
        size_t bytes = (size_t)(g.w * g.h + 7) / 8;
        if (length - offset < bytes) return false;
        g.bits.assign(data + offset, data + offset + bytes);
        offset += bytes;
        if (!finish(g) || g.n != n) return false;
        glyphs.push_back(g);
    }
    return offset == length;
}

OP_API int OpSetMemDict(Engine* e, int slot, const uint8_t* data, int length) {
    std::vector<Glyph> glyphs;
    if (!data || length < 0 || !readBinary(data, (size_t)length, glyphs)) return 0;
    e->dicts[slot] = glyphs;
    return 1;
}

OP_API int OpSaveDict(Engine* e, int slot, const char16_t* path) {
    auto& glyphs = e->dicts[slot];
    if (glyphs.empty() || !path) return 0;
    std::vector<uint8_t> data{1, 0, (uint8_t)(glyphs.size() & 255), (uint8_t)(glyphs.size() >> 8)};
    uint32_t complement = (uint32_t)glyphs.size() ^ 1;
    for (int i = 0; i < 4; i++) data.push_back((complement >> (8 * i)) & 255);
    for (auto& g : glyphs) {
        data.insert(data.end(), {(uint8_t)g.w, (uint8_t)g.h, (uint8_t)(g.n & 255), (uint8_t)(g.n >> 8)});
        for (int k = 0; k < 8; k++) {
            char16_t c = k < (int)g.label.size() ? g.label[k] : 0;
            data.push_back(c & 255);
            data.push_back(c >> 8);
        }
        data.insert(data.end(), g.bits.begin(), g.bits.end());
    }
    auto out = std::fopen(utf8(path).c_str(), "wb");
    if (!out) return 0;
    bool written = std::fwrite(data.data(), 1, data.size(), out) == data.size();
    return std::fclose(out) == 0 && written ? 1 : 0;
}

OP_API int OpSetDict(Engine* e, int slot, const char16_t* path) {
    e->dicts[slot].clear();
    auto in = std::fopen(utf8(path ? path : u"").c_str(), "rb");
    if (!in) return 0;
    std::vector<uint8_t> data;
    for (int c; (c = std::fgetc(in)) != EOF;) data.push_back((uint8_t)c);
    std::fclose(in);
    std::vector<Glyph> glyphs;
    if (!readBinary(data.data(), data.size(), glyphs)) {
        glyphs.clear();
        u16 line;
        for (size_t i = 0; i <= data.size(); i++) {
            if (i < data.size() && data[i] != '\n') { if (data[i] != '\r') line += (char16_t)data[i]; continue; }
            Glyph g;
            if (!line.empty() && parseGlyph(line, g)) glyphs.push_back(g);
            line.clear();
        }
    }
    e->dicts[slot] = glyphs;
    return 1;
}

OP_API int OpSetDisplayInput(Engine* e, const char16_t* input) {
    u16 text(input ? input : u"");
    if (text.compare(0, 6, u"mem:0x") != 0 || text.size() == 6) return 0;
    uintptr_t address = 0;
    for (size_t i = 6; i < text.size(); i++) {
        int d = hexDigit(text[i]);
        if (d < 0) return 0;
        address = address << 4 | d;
    }
    auto bmp = reinterpret_cast<const uint8_t*>(address);
    if (!bmp || bmp[0] != 'B' || bmp[1] != 'M') return 0;
    int width = (int)le32(bmp + 18), height = (int)le32(bmp + 22), bits = bmp[28] | bmp[29] << 8;
    bool topDown = height < 0;
    height = std::abs(height);
    if (width <= 0 || height <= 0 || (bits != 24 && bits != 32)) return 0;
    int bytes = bits / 8, stride = (width * bytes + 3) & ~3;
    auto pixels = bmp + le32(bmp + 10);
    e->rgb.assign((size_t)width * height, 0);
    for (int y = 0; y < height; y++) {
        auto row = pixels + (size_t)(topDown ? y : height - 1 - y) * stride;
        for (int x = 0; x < width; x++) e->rgb[(size_t)y * width + x] = row[x * bytes + 2] << 16 | row[x * bytes + 1] << 8 | row[x * bytes];
    }
    e->width = width;
    e->height = height;
    return 1;
}

OP_API const char16_t* OpGetBinaryPreview(Engine* e, int l, int t, int r, int b, const char16_t* color, double sim, int* points) {
    std::vector<ColorItem> items;
    Area a;
    *points = 0;
    if (!parseColors(color, sim, items) || !clip(e, l, t, r, b, a)) return give(e, u16());
    auto m = mask(e, a, items);
    u16 rows;
    for (int y = 0; y < a.h(); y++) {
        rows += u'\n';
        for (int x = 0; x < a.w(); x++) { rows += m[y * a.w() + x] ? u'#' : u'.'; *points += m[y * a.w() + x]; }
    }
    return give(e, num(a.w()) + u',' + num(a.h()) + u',' + num(*points) + rows);
}

OP_API const char16_t* OpGetWordPreview(Engine* e, const char16_t* data, int* status) {
    Glyph g;
    *status = data && parseGlyph(data, g) ? 1 : 0;
    if (!*status) return give(e, u16());
    u16 text = g.label + u',' + num(g.w) + u',' + num(g.h) + u',' + num(g.n);
    for (int y = 0; y < g.h; y++) {
        text += u'\n';
        for (int x = 0; x < g.w; x++) text += g.at(x, y) ? u'#' : u'.';
    }
    return give(e, text);
}

OP_API const char16_t* OpFetchWordEx(Engine* e, int l, int t, int r, int b, const char16_t* color, double sim, const char16_t* text) {
    std::vector<ColorItem> items;
    Area a;
    Glyph g;
    if (!text || !parseColors(color, sim, items) || !clip(e, l, t, r, b, a)) return give(e, u16());
    auto m = mask(e, a, items);
    return give(e, crop(m, a.w(), 0, 0, a.w(), a.h(), text, 0, g) ? glyphText(g) : u16());
}

OP_API const char16_t* OpFetchWordsEx(Engine* e, int l, int t, int r, int b, const char16_t* color, double sim, const char16_t* text, int minWidth, int minHeight, int padding) {
    std::vector<ColorItem> items;
    Area a;
    u16 labels(text ? text : u"");
    if (labels.empty() || !parseColors(color, sim, items) || !clip(e, l, t, r, b, a)) return give(e, u16());
    auto m = mask(e, a, items);
    int w = a.w();
    std::vector<bool> rows(a.h());
    for (int y = 0; y < a.h(); y++) rows[y] = std::any_of(m.begin() + y * w, m.begin() + (y + 1) * w, [](uint8_t v) { return v != 0; });
    u16 result;
    size_t next = 0;
    for (auto& band : runs(rows)) {
        std::vector<bool> columns(w);
        for (int y = band.first; y < band.second; y++)
            for (int x = 0; x < w; x++) if (m[y * w + x]) columns[x] = true;
        for (auto& block : runs(columns)) {
            Glyph g;
            if (!crop(m, w, block.first, band.first, block.second, band.second, u16(1, labels[next % labels.size()]), padding, g)) continue;
            if (g.w - 2 * padding < minWidth || g.h - 2 * padding < minHeight) continue;
            if (next++) result += u'\n';
            result += glyphText(g);
        }
    }
    return give(e, result);
}

OP_API const char16_t* OpFetchWordsByRects(Engine* e, int l, int t, int r, int b, const char16_t* color, double sim, const char16_t* text, const char16_t* rectangles) {
    std::vector<ColorItem> items;
    Area a;
    u16 labels(text ? text : u""), result;
    if (!rectangles || !parseColors(color, sim, items) || !clip(e, l, t, r, b, a)) return give(e, u16());
    auto m = mask(e, a, items);
    auto rects = split(rectangles, u'|');
    for (size_t i = 0; i < rects.size() && i < labels.size(); i++) {
        auto f = split(rects[i], u',');
        int v[4];
        if (f.size() != 4 || !parseInt(f[0], v[0]) || !parseInt(f[1], v[1]) || !parseInt(f[2], v[2]) || !parseInt(f[3], v[3])) return give(e, u16());
        Glyph g;
        int left = std::max(v[0], a.l) - a.l, top = std::max(v[1], a.t) - a.t, right = std::min(v[2], a.r) - a.l, bottom = std::min(v[3], a.b) - a.t;
        if (right <= left || bottom <= top || !crop(m, a.w(), left, top, right, bottom, u16(1, labels[i]), 0, g)) continue;
        if (!result.empty()) result += u'\n';
        result += glyphText(g);
    }
    return give(e, result);
}

OP_API const char16_t* OpOcr(Engine* e, int l, int t, int r, int b, const char16_t* color, double sim) {
    Area a;
    bool ok = false;
    u16 text;
    if (clip(e, l, t, r, b, a))
        for (auto& line : recognize(e, a, color, sim, ok))
            for (auto& item : line) text += item.glyph->label;
    return give(e, text);
}

OP_API const char16_t* OpOcrEx(Engine* e, int l, int t, int r, int b, const char16_t* color, double sim) {
    Area a;
    bool ok = false;
    u16 text;
    size_t count = 0;
    if (clip(e, l, t, r, b, a))
        for (auto& line : recognize(e, a, color, sim, ok))
            for (auto& item : line) {
                if (count++ == MaxResults) return give(e, text);
                if (count > 1) text += u'|';
                text += num(item.x) + u',' + num(item.y) + u',' + item.glyph->label;
            }
    return give(e, text);
}

OP_API int OpFindStr(Engine* e, int l, int t, int r, int b, const char16_t* text, const char16_t* color, double sim, int* x, int* y) {
    Area a;
    bool ok = false;
    *x = *y = -1;
    if (!clip(e, l, t, r, b, a)) return -1;
    auto lines = recognize(e, a, color, sim, ok);
    auto hits = findText(lines, text);
    // Per line, the earliest position; ties go to the lower alternative.
    const TextHit* best = nullptr;
    for (auto& hit : hits)
        if (!best || hit.line < best->line || (hit.line == best->line && (hit.offset < best->offset || (hit.offset == best->offset && hit.index < best->index)))) best = &hit;
    if (!best) return -1;
    auto& glyph = lines[best->line][best->offset];
    *x = glyph.x;
    *y = glyph.y;
    return best->index;
}

OP_API const char16_t* OpFindStrEx(Engine* e, int l, int t, int r, int b, const char16_t* text, const char16_t* color, double sim) {
    Area a;
    bool ok = false;
    if (!clip(e, l, t, r, b, a)) return give(e, u16());
    auto lines = recognize(e, a, color, sim, ok);
    std::vector<Hit> hits;
    for (auto& hit : findText(lines, text)) hits.push_back({lines[hit.line][hit.offset].x, lines[hit.line][hit.offset].y, hit.index});
    return give(e, joinHits(hits, true));
}

std::vector<Hit> findColors(Engine* e, const Area& a, const char16_t* color, double sim, int dir) {
    std::vector<ColorItem> items;
    std::vector<Hit> hits;
    if (!parseColors(color, sim, items)) return hits;
    for (int y = a.t; y < a.b; y++)
        for (int x = a.l; x < a.r; x++)
            if (matches(items, e->rgb[y * e->width + x])) hits.push_back({x, y, 0});
    order(hits, a, dir);
    return hits;
}

OP_API int OpFindColor(Engine* e, int l, int t, int r, int b, const char16_t* color, double sim, int dir, int* x, int* y) {
    Area a;
    *x = *y = -1;
    if (!clip(e, l, t, r, b, a)) return 0;
    auto hits = findColors(e, a, color, sim, dir);
    if (hits.empty()) return 0;
    *x = hits[0].x;
    *y = hits[0].y;
    return 1;
}

OP_API const char16_t* OpFindColorEx(Engine* e, int l, int t, int r, int b, const char16_t* color, double sim, int dir) {
    Area a;
    return give(e, clip(e, l, t, r, b, a) ? joinHits(findColors(e, a, color, sim, dir), false) : u16());
}

OP_API const char16_t* OpFindMultiColorEx(Engine* e, int l, int t, int r, int b, const char16_t* first, const char16_t* offsets, double sim, int dir) {
    Area a;
    std::vector<ColorItem> head;
    struct Offset { int dx, dy; std::vector<ColorItem> items; };
    std::vector<Offset> others;
    if (!clip(e, l, t, r, b, a) || !parseColors(first, sim, head) || !offsets) return give(e, u16());
    for (auto& group : split(offsets, u',')) {
        auto bar = group.find(u'|'), second = bar == u16::npos ? bar : group.find(u'|', bar + 1);
        if (second == u16::npos) return give(e, u16());
        Offset offset{};
        auto sign = [](const u16& s, int& v) { bool minus = !s.empty() && s[0] == u'-'; if (!parseInt(minus ? s.substr(1) : s, v)) return false; if (minus) v = -v; return true; };
        if (!sign(group.substr(0, bar), offset.dx) || !sign(group.substr(bar + 1, second - bar - 1), offset.dy)) return give(e, u16());
        auto colors = group.substr(second + 1);
        if (!parseColors(colors.c_str(), sim, offset.items)) return give(e, u16());
        others.push_back(offset);
    }
    std::vector<Hit> hits;
    for (int y = a.t; y < a.b; y++)
        for (int x = a.l; x < a.r; x++) {
            if (!matches(head, e->rgb[y * e->width + x])) continue;
            bool all = true;
            for (auto& o : others) {
                int px = x + o.dx, py = y + o.dy;
                if (px < a.l || py < a.t || px >= a.r || py >= a.b || !matches(o.items, e->rgb[py * e->width + px])) { all = false; break; }
            }
            if (all) hits.push_back({x, y, 0});
        }
    order(hits, a, dir);
    return give(e, joinHits(hits, false));
}

OP_API int OpLoadMemPic(Engine* e, const char16_t* name, const uint8_t* data, int length) {
    int w = 0, h = 0, channels = 0;
    if (!name || !data || length <= 0) return 0;
    auto pixels = stbi_load_from_memory(data, length, &w, &h, &channels, 4);
    if (!pixels) return 0;
    Picture picture{w, h, std::vector<uint32_t>((size_t)w * h), std::vector<uint8_t>((size_t)w * h, 1)};
    bool opaque = true;
    for (size_t i = 0; i < picture.rgb.size(); i++) {
        auto p = pixels + i * 4;
        picture.rgb[i] = p[0] << 16 | p[1] << 8 | p[2];
        if (p[3] == 0) { picture.used[i] = 0; opaque = false; }
    }
    stbi_image_free(pixels);
    auto& px = picture.rgb;
    auto corner = px[0];
    if (opaque && px[w - 1] == corner && px[(size_t)(h - 1) * w] == corner && px.back() == corner &&
        std::any_of(px.begin(), px.end(), [&](uint32_t v) { return v != corner; }))
        for (size_t i = 0; i < px.size(); i++) picture.used[i] = px[i] != corner;
    e->pictures[name] = picture;
    return 1;
}

OP_API int OpGetPicSize(Engine* e, const char16_t* name, int* w, int* h) {
    auto found = name ? e->pictures.find(name) : e->pictures.end();
    if (found == e->pictures.end()) return 0;
    *w = found->second.w;
    *h = found->second.h;
    return 1;
}

OP_API int OpFreePic(Engine* e, const char16_t* name) { return name && e->pictures.erase(name) ? 1 : 0; }

std::vector<Hit> findPictures(Engine* e, const Area& a, const char16_t* names, const char16_t* delta, double sim, int dir, bool firstOnly) {
    std::vector<Hit> all;
    uint32_t deviation = 0;
    if (!names || !delta || !parseRgb(delta, deviation)) return all;
    int d[3] = {(int)(deviation >> 16 & 255), (int)(deviation >> 8 & 255), (int)(deviation & 255)};
    auto list = split(names, u'|');
    for (size_t index = 0; index < list.size() && all.size() < MaxResults; index++) {
        auto found = e->pictures.find(list[index]);
        if (found == e->pictures.end()) continue;
        auto& pic = found->second;
        if (pic.w > a.w() || pic.h > a.h()) continue;
        std::vector<size_t> compared;
        for (size_t i = 0; i < pic.rgb.size(); i++) if (pic.used[i]) compared.push_back(i);
        if (compared.empty()) continue;
        long allowed = (long)compared.size() - (long)std::ceil(sim * compared.size() - 1e-9);
        std::vector<Hit> hits;
        for (int y = a.t; y + pic.h <= a.b; y++)
            for (int x = a.l; x + pic.w <= a.r; x++) {
                long misses = 0;
                for (auto i : compared) {
                    auto p = pic.rgb[i], q = e->rgb[(size_t)(y + i / pic.w) * e->width + x + i % pic.w];
                    if (std::abs((int)(p >> 16 & 255) - (int)(q >> 16 & 255)) > d[0] || std::abs((int)(p >> 8 & 255) - (int)(q >> 8 & 255)) > d[1] || std::abs((int)(p & 255) - (int)(q & 255)) > d[2])
                        if (++misses > allowed) break;
                }
                if (misses <= allowed) hits.push_back({x, y, (int)index});
            }
        order(hits, a, dir);
        all.insert(all.end(), hits.begin(), hits.end());
        if (firstOnly && !all.empty()) break;
    }
    return all;
}

OP_API int OpFindPic(Engine* e, int l, int t, int r, int b, const char16_t* names, const char16_t* delta, double sim, int dir, int* x, int* y) {
    Area a;
    *x = *y = -1;
    if (!clip(e, l, t, r, b, a)) return -1;
    auto hits = findPictures(e, a, names, delta, sim, dir, true);
    if (hits.empty()) return -1;
    *x = hits[0].x;
    *y = hits[0].y;
    return hits[0].index;
}

OP_API const char16_t* OpFindPicEx(Engine* e, int l, int t, int r, int b, const char16_t* names, const char16_t* delta, double sim, int dir) {
    Area a;
    return give(e, clip(e, l, t, r, b, a) ? joinHits(findPictures(e, a, names, delta, sim, dir, false), true) : u16());
}

OP_API int OpBindWindow(Engine* e, Window window, const char16_t* display) {
    u16 mode(display ? display : u"");
    if (mode != u"gdi" && mode != u"gdi2" && mode != u"wgc" && mode != u"dxgi" && mode != u"normal") return 0;
    XSession x;
    XWindowAttributes attributes;
    if (!x.display || !XGetWindowAttributes(x.display, window, &attributes)) return 0;
    e->window = window;
    e->display.assign(mode.begin(), mode.end());
    return 1;
}

OP_API int OpUnBindWindow(Engine* e) { e->window = 0; return 1; }

OP_API int OpGetClientSize(Engine*, Window window, int* w, int* h) {
    XSession x;
    XWindowAttributes attributes;
    if (!x.display || !XGetWindowAttributes(x.display, window, &attributes)) return 0;
    *w = attributes.width;
    *h = attributes.height;
    return 1;
}

// Captures the bound window's client area; "normal" reads the screen at the window's place.
OP_API const uint8_t* OpCaptureBmp(Engine* e, int* length) {
    *length = 0;
    XSession x;
    XWindowAttributes attributes;
    if (!e->window || !x.display || !XGetWindowAttributes(x.display, e->window, &attributes) || attributes.map_state != IsViewable) return nullptr;
    Window source = e->window, child;
    int left = 0, top = 0;
    if (e->display == "normal") {
        source = DefaultRootWindow(x.display);
        XTranslateCoordinates(x.display, e->window, source, 0, 0, &left, &top, &child);
    }
    auto image = XGetImage(x.display, source, left, top, attributes.width, attributes.height, AllPlanes, ZPixmap);
    if (!image) return nullptr;
    std::vector<uint32_t> rgb((size_t)attributes.width * attributes.height);
    for (int y = 0; y < attributes.height; y++)
        for (int px = 0; px < attributes.width; px++) rgb[(size_t)y * attributes.width + px] = XGetPixel(image, px, y) & 0xFFFFFF;
    XDestroyImage(image);
    e->capture = writeBmp(attributes.width, attributes.height, rgb);
    *length = (int)e->capture.size();
    return e->capture.data();
}
