/* Stand-in for EffectsLibrary32.dll / EffectsLibrary64.dll, the native ten-band equalizer that FXNode (014) loads
   through kernel32's LoadLibrary and GetProcAddress; no registry serves it. Written from FXNode: main_4fx returns the
   effect struct whose dispatcher, process, reset, set-parameter and get-parameter pointers FXNode calls.
   A real equalizer: one peaking biquad a band and a channel, at the octave bands FXNode names (32 Hz to 16 kHz);
   a band's parameter runs from 0 to 1, 0.5 (FXNode's flat) is 0 dB and the ends are -12 and +12 dB. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NUM_BANDS	10
#define NUM_CHANNELS	2
#define MAX_GAIN_DB	12.0
/* FXNode sends no sample rate: the chain's audio is AirTunes' 44.1 kHz. */
#define SAMPLE_RATE	44100.0
/* About one octave wide, as the bands are an octave apart. */
#define BAND_Q		1.41

/* FXNode's DispatcherCommands values that it sends. */
enum { kSetPreset = 2, kGetPresetName = 5 };

typedef struct effect4fx effect4fx;

/* Field for field FXNode's effect4fx. */
struct effect4fx
{
	int		magic;
	int		version;
	const char	*uid;
	int		flags;
	int		numPresets;
	int		numParams;
	int		numInputs;
	int		numOutputs;
	void		*pluginData;
	int		reserved;
	int		(*dispatcher)( effect4fx *fx, int cmd, int idx, int val, void *ptr, float fval );
	void		(*process)( effect4fx *fx, float **inputs, float **outputs, int frames );
	void		(*reset)( effect4fx *fx );
	void		(*setParameter)( effect4fx *fx, int index, float value );
	float		(*getParameter)( effect4fx *fx, int index );
};

typedef struct { double b0, b1, b2, a1, a2; } biquad;

typedef struct
{
	effect4fx	fx;
	float		params[NUM_BANDS];
	biquad		bands[NUM_BANDS];
	/* x[n-1], x[n-2], y[n-1], y[n-2] of each channel and band */
	double		history[NUM_CHANNELS][NUM_BANDS][4];
} equalizer;

static const double centres[NUM_BANDS] = { 32, 64, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

static const struct { const char *name; float levels[NUM_BANDS]; } presets[] =
{
	{ "Flat (Off)",		{ .50f, .50f, .50f, .50f, .50f, .50f, .50f, .50f, .50f, .50f } },
	{ "Bass Booster",	{ .75f, .71f, .67f, .58f, .52f, .50f, .50f, .50f, .50f, .50f } },
	{ "Bass Reducer",	{ .25f, .29f, .33f, .42f, .48f, .50f, .50f, .50f, .50f, .50f } },
	{ "Treble Booster",	{ .50f, .50f, .50f, .50f, .50f, .52f, .58f, .67f, .71f, .75f } },
	{ "Treble Reducer",	{ .50f, .50f, .50f, .50f, .50f, .48f, .42f, .33f, .29f, .25f } },
	{ "Vocal Booster",	{ .42f, .44f, .46f, .50f, .60f, .65f, .62f, .55f, .48f, .44f } },
	{ "Loudness",		{ .71f, .65f, .55f, .50f, .46f, .46f, .50f, .55f, .65f, .71f } },
	{ "Rock",		{ .67f, .62f, .56f, .48f, .44f, .46f, .54f, .60f, .64f, .67f } },
	{ "Classical",		{ .62f, .58f, .54f, .50f, .50f, .50f, .46f, .46f, .52f, .58f } },
	{ "Spoken Word",	{ .38f, .42f, .46f, .54f, .60f, .62f, .60f, .54f, .46f, .40f } },
};

#define NUM_PRESETS	( (int)( sizeof presets / sizeof presets[0] ) )

/* Peaking filter coefficients (the audio-EQ cookbook's), normalised so that a0 is 1. */
static void set_band( equalizer *eq, int band, float value )
{
	double A = pow( 10.0, ( value - 0.5 ) * 2.0 * MAX_GAIN_DB / 40.0 );
	double w0 = 2.0 * M_PI * centres[band] / SAMPLE_RATE;
	double alpha = sin( w0 ) / ( 2.0 * BAND_Q );
	double a0 = 1.0 + alpha / A;
	biquad *b = &eq->bands[band];

	b->b0 = ( 1.0 + alpha * A ) / a0;
	b->b1 = b->a1 = -2.0 * cos( w0 ) / a0;
	b->b2 = ( 1.0 - alpha * A ) / a0;
	b->a2 = ( 1.0 - alpha / A ) / a0;

	/* A flat band is passed by; it starts again from silence when raised or cut. */
	if ( value == 0.5f )
		for ( int c = 0; c < NUM_CHANNELS; c++ )
			memset( eq->history[c][band], 0, sizeof eq->history[c][band] );

	eq->params[band] = value;
}

static void setParameter( effect4fx *fx, int index, float value )
{
	if ( index >= 0 && index < NUM_BANDS )
		set_band( (equalizer *)fx, index, value );
}

static float getParameter( effect4fx *fx, int index )
{
	return ( index >= 0 && index < NUM_BANDS ) ? ( (equalizer *)fx )->params[index] : 0.0f;
}

static void reset( effect4fx *fx )
{
	equalizer *eq = (equalizer *)fx;
	memset( eq->history, 0, sizeof eq->history );
}

static void process( effect4fx *fx, float **inputs, float **outputs, int frames )
{
	equalizer *eq = (equalizer *)fx;

	for ( int c = 0; c < NUM_CHANNELS; c++ )
	{
		for ( int n = 0; n < frames; n++ )
		{
			double x = inputs[c][n];

			for ( int band = 0; band < NUM_BANDS; band++ )
			{
				if ( eq->params[band] == 0.5f )		continue;

				biquad *b = &eq->bands[band];
				double *h = eq->history[c][band];
				double y = b->b0 * x + b->b1 * h[0] + b->b2 * h[1] - b->a1 * h[2] - b->a2 * h[3];

				h[1] = h[0];	h[0] = x;
				h[3] = h[2];	h[2] = y;
				x = y;
			}
			outputs[c][n] = (float)x;
		}
	}
}

static int dispatcher( effect4fx *fx, int cmd, int idx, int val, void *ptr, float fval )
{
	if ( idx < 0 || idx >= NUM_PRESETS )		return 0;

	switch ( cmd )
	{
		case kSetPreset:
			for ( int band = 0; band < NUM_BANDS; band++ )
				set_band( (equalizer *)fx, band, presets[idx].levels[band] );
			return 1;

		case kGetPresetName:
			/* FXNode's name buffer holds 256 bytes. */
			snprintf( (char *)ptr, 256, "%s", presets[idx].name );
			return 1;
	}
	return 0;
}

/* Each call makes a new equalizer, flat, so that every FXNode has its own. */
effect4fx *main_4fx( void )
{
	equalizer *eq = calloc( 1, sizeof *eq );

	if ( eq == NULL )		return NULL;

	eq->fx.magic = 0x34667845;	/* "Exf4" */
	eq->fx.version = 1;
	eq->fx.uid = "EQ10";
	eq->fx.numPresets = NUM_PRESETS;
	eq->fx.numParams = NUM_BANDS;
	eq->fx.numInputs = NUM_CHANNELS;
	eq->fx.numOutputs = NUM_CHANNELS;
	eq->fx.pluginData = eq;
	eq->fx.dispatcher = dispatcher;
	eq->fx.process = process;
	eq->fx.reset = reset;
	eq->fx.setParameter = setParameter;
	eq->fx.getParameter = getParameter;

	for ( int band = 0; band < NUM_BANDS; band++ )
		set_band( eq, band, 0.5f );

	return &eq->fx;
}
