/*
 * Estimates what a video, audio or image generation will cost with a given provider, returning a
 * unit price, total, currency and unit label, or null when no estimate can be made. Each public
 * estimator first hands off to model- or provider-specific pricing contracts, then applies
 * caller-supplied live pricing where it is accepted, and finally falls back to hard-coded rate
 * tables. SelectKiePricing scores KIE pricing records against a request and returns the same
 * FalPricingInfo type the estimators take as livePricing. Seedance25Dimensions and Aspect supply
 * frame sizes for the token-based Seedance formulas. The class holds no state, so calls can come
 * in any order.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using TalnoVel.Windows.Models;
namespace TalnoVel.Windows.Services;
public static class ProviderCostEstimator
{
 /// <summary>
 /// Picks the live KIE pricing record that best matches a video request by scoring each record's
 /// description text, unless Kling 4 or verified-rule handling takes over first.
 /// </summary>
 public static FalPricingInfo? SelectKiePricing(VideoGenerationOptions options, double inputDuration, IReadOnlyList<KiePricingRecord> records)
 {
  if (Kling4Contract.IsKling4(options.Model))
   return Kling4Contract.SelectPricing(options, records);
  // Models marked as having no pricing return null before any record is looked at, so an unrelated
  // row cannot be picked for them.
  if (KieVerifiedPricing.PricingUnavailable(KieModelContract.Get(options.Model))) return null;
  if (KieVerifiedPricing.Rules(KieModelContract.Get(options.Model)).Count>0)return KieVerifiedPricing.SelectVideoPricing(options,records);
  // Image-priced rows are dropped, then MaxBy keeps the first row with the highest score, or null
  // when no rows remain. Scores add up by keyword: for a 1080p, 8-second, audio, text-only
  // Veo31Fast request, "fast 1080p 8s text-to-video with audio" scores 30+40+18+24+35 = 147.
  var row=records.Where(record=>!record.CreditUnit.Contains("image",StringComparison.OrdinalIgnoreCase)).MaxBy(record=>{
   var text=record.ModelDescription.ToLowerInvariant();var score=text.Contains(options.Resolution.ToLowerInvariant())?30:0;
   if(text.Contains($"{options.Duration}.0s")||text.Contains($"{options.Duration}s"))score+=40;
   if(inputDuration>0&&(text.Contains("with video")||text.Contains("videoedit")||text.Contains("aleph")))score+=25;
   if(inputDuration<=0&&text.Contains("no video"))score+=20;
   if(options.StartImageDataUri!=null||((options.ReferenceImageDataUris?.Count??0)>0))if(text.Contains("image-to-video")||text.Contains("image to video")||text.Contains("reference-to-video")||text.Contains("reference to video"))score+=18;
   if(options.StartImageDataUri==null&&(options.ReferenceImageDataUris?.Count??0)==0&&inputDuration<=0)if(text.Contains("text-to-video")||text.Contains("text to video"))score+=18;
   if((options.NativeAudio&&text.Contains("with audio"))||(!options.NativeAudio&&text.Contains("without audio")))score+=24;
   // Maps the model to a keyword expected in its record description. Models not listed get an
   // empty keyword, and the length check on the next line keeps them from getting the bonus, since
   // every string contains the empty string.
   var model=options.Model switch{VideoModelId.Veo31=>"quality",VideoModelId.Veo31Fast=>"fast",VideoModelId.Veo31Lite=>"lite",VideoModelId.Kling3Turbo=>"turbo",VideoModelId.Kling21Master=>"master",VideoModelId.Kling21Pro or VideoModelId.MinimaxHailuo02Pro or VideoModelId.Hailuo23Pro=>"pro",VideoModelId.MinimaxHailuo02 or VideoModelId.Kling21Standard or VideoModelId.Hailuo23Standard=>"standard",VideoModelId.Seedance20Fast or VideoModelId.Seedance20FastEdit=>"seedance-2 fast",VideoModelId.Seedance20Mini or VideoModelId.Seedance20MiniEdit=>"seedance-2-mini",VideoModelId.Wan27Reference=>"r2v",VideoModelId.Wan27Edit=>"videoedit",VideoModelId.RunwayAleph=>"aleph",_=>""};
   if(model.Length>0&&text.Contains(model))score+=35;
   return score;});
  // The record's credit price and unit are wrapped with currency "KIE". No model identifier is
  // carried over.
  return row==null?null:new FalPricingInfo(null,row.CreditPrice,row.CreditUnit,"KIE");
 }
 /// <summary>
 /// Dispatches by provider and model. Fal and KIE special contracts come first, then the KIE and
 /// other-provider helpers, and finally the Fal rate table below, which is reached only when the
 /// provider is Fal.
 /// </summary>
 public static GenerationCostEstimate? EstimateVideo(AIProvider provider,VideoGenerationOptions o, double inputDuration=0, FalPricingInfo? livePricing=null)
 {
  if(!ProviderModelCatalog.Supports(provider,o.Model))return null;
  if(provider==AIProvider.Fal&&FalCatalogVideo.Get(o.Model)is{} catalogVideo)return catalogVideo.Estimate(o,DateTimeOffset.UtcNow);
  if(provider==AIProvider.Fal&&Kling4Contract.IsKling4(o.Model))return FalKling4Contract.Estimate(o);
  if(provider==AIProvider.Kie&&Kling4Contract.IsKling4(o.Model))return Kling4Contract.Estimate(o,livePricing);
  if(provider==AIProvider.Kie)return KieVideo(o,inputDuration,livePricing);
  if(provider!=AIProvider.Fal)return AdditionalVideo(provider,o,inputDuration,livePricing);
  // Sync lip-sync bills 8 USD per minute of output, using the contract's output duration and
  // otherwise the validated input duration. A 45-second clip costs 45/60*8 = 6.0. Null is returned
  // when neither duration is available.
  if(o.Model is VideoModelId.SyncLipSyncV3Image or VideoModelId.SyncLipSyncV3)return Sync3Contract.OutputDuration(o)is double outputDuration?new(8,outputDuration/60*8,"USD","minute",false,false):Sync3Contract.ValidDuration(inputDuration) is double validSyncDuration?new(8,validSyncDuration/60*8,"USD","minute",false,false):null;
  if(FalVerifiedPricing31.Applies(o.Model)){var falQuote=FalVerifiedPricing31.Quote(o,inputDuration);return falQuote?.TotalUSD is not {} total?null:new(falQuote.UnitUSD,total,"USD",falQuote.Unit,false,false);}
  // c is the lowercased resolution, d the audio flag, e the billed units (the requested seconds
  // unless changed below), and quote the unit label.
  var c=o.Resolution.ToLowerInvariant();var d=o.NativeAudio;double e=o.Duration;var quote="second";
  // Per-second USD rates chosen by model, resolution and audio. For example, Veo31 at 4k with
  // audio gives 0.60. Models not listed get NaN, which ends with null on the next check.
  var k=o.Model switch{
   VideoModelId.Kling30=>c=="4k"?0.42:d?0.21:0.14,
   VideoModelId.KlingO3Elements4K or VideoModelId.Kling30FourK=>0.42,
   VideoModelId.KlingO3=>c=="4k"?0.42:d?0.14:0.112,
   VideoModelId.KlingO1Elements=>0.112,
   VideoModelId.KlingO3Elements=>d?0.112:0.084,
   VideoModelId.KlingO1Edit or VideoModelId.KlingO3ProEdit=>0.168,
   VideoModelId.KlingO3Edit=>0.126,
   VideoModelId.KlingLipSyncAudio or VideoModelId.KlingLipSyncText=>0.0028,
   VideoModelId.OmniHuman2=>0.105,
   VideoModelId.OmniHuman15=>0.16,
   VideoModelId.KlingMotionTransfer=>0.084,
   VideoModelId.KlingAvatarStandard=>0.0562,
   VideoModelId.KlingAvatarPro=>0.115,
   VideoModelId.SyncLipSyncV3Image or VideoModelId.SyncLipSyncV3=>0.40/3,
   VideoModelId.Kling26=>d?0.14:0.07,
   VideoModelId.Veo31=>c=="4k"?d?0.60:0.40:d?0.40:0.20,
   VideoModelId.Veo31Fast=>c=="4k"?d?0.35:0.30:d?0.15:0.10,
   VideoModelId.GeminiOmniFlash or VideoModelId.GeminiOmniFlashImage or VideoModelId.GeminiOmniFlashReference or VideoModelId.GeminiOmniFlashEdit=>c switch{"360p"=>0.03,"1080p"=>0.15,"4k"=>0.30,_=>0.10},
   VideoModelId.Sora2=>c=="1080p"?0.70:0.10,
   VideoModelId.Sora2Pro=>c=="720p"?0.30:0.50,
   VideoModelId.GrokImagine15=>c=="480p"?0.08:0.14,
   VideoModelId.GrokImagineEdit=>c=="480p"?0.06:0.08,
   VideoModelId.Flux3=>c=="720p"?0.17:0.29,
   VideoModelId.Flux3Edit=>c=="720p"?0.43:0.54,
   VideoModelId.Flux3VideoEdit=>0.03,
   VideoModelId.Pika22=>c=="1080p"?0.10:0.06,
   VideoModelId.Seedance20Fast or VideoModelId.Seedance20FastEdit=>0.0112,
   VideoModelId.Seedance20 or VideoModelId.Seedance20Edit=>0.0140,
   VideoModelId.Seedance20Mini or VideoModelId.Seedance20MiniEdit=>0.007,
   VideoModelId.Seedance25 or VideoModelId.Seedance25Edit=>c=="1080p"?0.0234:0.0214,
   VideoModelId.MinimaxHailuo02=>c=="1080p"?0.08:0.045,VideoModelId.MinimaxHailuo02Pro=>0.08,
   VideoModelId.MinimaxH3=>c=="4k"?0.16:c=="2k"?0.13:0.08,
   VideoModelId.MinimaxH3Max=>c=="480p"?0.05:c=="1080p"?0.16:0.08,
   VideoModelId.Wan27 or VideoModelId.Wan27Edit=>c=="720p"?0.05:0.10,
   VideoModelId.WanVaceEdit=>0.10,
   VideoModelId.TopazVideoEnhance=>c=="4x"?0.14:0.08,
   _=>double.NaN};
  if(double.IsNaN(k))return null;
  // These models are billed on the input clip's length when one is known, and otherwise on the
  // requested duration.
  if(o.Model is VideoModelId.TopazVideoEnhance or VideoModelId.KlingO3ProEdit or VideoModelId.Flux3VideoEdit or VideoModelId.OmniHuman15 or VideoModelId.OmniHuman2)e=inputDuration>0?inputDuration:o.Duration;
  // The flat 0.01 image-input charge is folded into the unit count as 0.01/k extra seconds, so
  // that k*e adds exactly 0.01. Six seconds at 720p gives 0.14*6+0.01 = 0.85.
  if(o.Model==VideoModelId.GrokImagine15){e+=0.01/k;quote="second + image input";}
  // Edit billing uses the input length, or the requested duration when there is no input, held
  // between 1 and 8 seconds.
  if(o.Model==VideoModelId.GrokImagineEdit)e=Math.Clamp(inputDuration>0?inputDuration:o.Duration,1,8);
  if(o.Model==VideoModelId.MinimaxH3Max)e+=Math.Max(0,inputDuration);
  // Each reference image beyond the fifth adds 0.08, expressed in seconds by dividing by k. With
  // seven references at k = 0.08, e grows by 2.
  if(o.Model==VideoModelId.MinimaxH3)e+=Math.Max(0,(o.ReferenceImageDataUris?.Count??0)-5)*0.08/k;
  // Seedance is billed in thousands of tokens: pixel area × seconds × 24 / 1024 / 1000. Seedance
  // 2.5 at 720p 16:9 for 5 s is 1280*720*5*24/1024/1000 = 108. With input video, its seconds are
  // added and the total is scaled by 0.6. The other variants approximate area as height² × the
  // larger side ratio, which gives the same area for portrait and landscape. Only edit variants
  // add input seconds, at 0.6 weight.
  if(VideoGenerationRequestFactory.IsSeedance(o.Model)){quote="1K tokens";if(o.Model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit){var dimensions=Seedance25Dimensions(o.AspectRatio,c);var width=dimensions.Width;var height=dimensions.Height;e=width*height*(o.Duration+Math.Max(0,inputDuration))*24/1024/1000*(inputDuration>0?.6:1);}else{var height=c=="1080p"?1080:c=="480p"?480:720;var ratio=Aspect(o.AspectRatio);e=height*height*Math.Max(ratio,1/ratio)*(o.Duration+(VideoGenerationRequestFactory.IsSeedanceEdit(o.Model)?Math.Max(0,inputDuration)*.6:0))*24/1024/1000;}}
  // For these models the table rate is always used, even when live pricing is passed.
  var defaultRate=o.Model is VideoModelId.KlingO3 or VideoModelId.KlingO3Edit or VideoModelId.KlingO1Edit or VideoModelId.Veo31 or VideoModelId.Veo31Fast or VideoModelId.GeminiOmniFlash or VideoModelId.GeminiOmniFlashImage or VideoModelId.GeminiOmniFlashReference or VideoModelId.GeminiOmniFlashEdit or VideoModelId.Sora2 or VideoModelId.GrokImagine15 or VideoModelId.GrokImagineEdit or VideoModelId.KlingO3ProEdit or VideoModelId.Sora2Pro or VideoModelId.Flux3 or VideoModelId.Flux3Edit or VideoModelId.Flux3VideoEdit or VideoModelId.Seedance25 or VideoModelId.Seedance25Edit or VideoModelId.MinimaxH3 or VideoModelId.MinimaxH3Max or VideoModelId.OmniHuman15 or VideoModelId.OmniHuman2;
  if(livePricing!=null&&!defaultRate){var rawUnit=livePricing.Unit.Trim();var unit=rawUnit.ToLowerInvariant();
   // If a token-priced live unit does not say it is per thousand and its price is below 0.001, it
   // is treated as a per-token price. The thousand-token count is then multiplied by 1000, while
   // the label is set to "1K tokens".
   if(VideoGenerationRequestFactory.IsSeedance(o.Model)&&(unit.Contains("token")||unit.Contains("unit"))){if(!(unit.Contains("1k")||unit.Contains("1000")||unit.Contains("thousand")||livePricing.UnitPrice>=.001))e*=1000;rawUnit="1K tokens";}
   else if(unit.Contains("second")||unit=="s"||unit.Contains("sec"))e=o.Model==VideoModelId.TopazVideoEnhance&&inputDuration>0?inputDuration:o.Duration;
   else if(unit.Contains("request")||unit.Contains("video")||unit.Contains("image"))e=1;
   // Applies the audio surcharge only when audio is requested and the catalog says the model
   // supports it. For example, a live Kling26 price of 0.07 per second becomes 0.14 with audio,
   // which matches the table rate.
   var audioMultiplier=d&&VideoModelCatalog.Get(o.Model).SupportsNativeAudio?o.Model switch{VideoModelId.Kling30=>c=="4k"?1:1.5,VideoModelId.KlingO3Elements=>1.3333333333333333,VideoModelId.Kling26=>2,_=>1}:1;
   // Blank currency defaults to USD and a blank unit falls back to the computed label. This path
   // sets the fifth flag to true, unlike the table path below.
   k=livePricing.UnitPrice*audioMultiplier;return new(k,k*e,string.IsNullOrWhiteSpace(livePricing.Currency)?"USD":livePricing.Currency,rawUnit.Length>0?rawUnit:quote,true,false);}
  return new(k,k*e,"USD",quote,false,false);
 }
 /// <summary>
 /// Audio estimates are tried in order: fixed-price models, provider contracts, KIE verified rules,
 /// and finally character-based pricing with voice-clone surcharges.
 /// </summary>
 public static GenerationCostEstimate?EstimateAudio(AIProvider provider,AudioGenerationOptions options,FalPricingInfo?livePricing=null){
  if(provider==AIProvider.Fal&&options.Model==AudioModelId.ElevenEffectsV3)return new(.002,.002*options.SoundDuration,"USD","second",false,false);
  if(options.Model==AudioModelId.ChatterboxHdSpeechToSpeech)return provider==AIProvider.Fal?SpeechToSpeechContract.Estimate(options,livePricing):null;
  // Suno has a fixed KIE price on any provider: 2.5 per request for "sounds", 0 for "persona", and
  // 12 per "2 tracks" otherwise.
  if(options.Model==AudioModelId.Suno){var sunoPrice=options.Suno?.Operation=="sounds"?2.5:options.Suno?.Operation=="persona"?0:12;return new(sunoPrice,sunoPrice,"KIE",options.Suno?.Operation=="sounds"?"request":options.Suno?.Operation=="persona"?"persona":"2 tracks",false,false);}
  // The live price is used only when it is per request, in KIE currency, finite and non-negative.
  // Otherwise 12 applies. The fifth flag records which of the two was used.
  if(provider==AIProvider.Kie&&options.Model==AudioModelId.SunoSpeech){var exactSpeechPrice=livePricing?.Unit.Contains("request",StringComparison.OrdinalIgnoreCase)==true&&livePricing.Currency=="KIE"&&double.IsFinite(livePricing.UnitPrice)&&livePricing.UnitPrice>=0;var speechPrice=exactSpeechPrice?livePricing!.UnitPrice:12;return new(speechPrice,speechPrice,"KIE","request",exactSpeechPrice,false);}
  if(provider==AIProvider.Kie&&string.IsNullOrWhiteSpace(options.Text))return null;
  if(provider==AIProvider.Kie&&options.Model is AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts)return null;
  if(provider==AIProvider.Kie&&livePricing==null)return KieVerifiedPricing.Audio(options);
  // KIE live units that mention neither characters, requests nor audio cannot be mapped to this
  // model's input, so null is returned.
  if(provider==AIProvider.Kie&&livePricing!=null&&!livePricing.Unit.Contains("char",StringComparison.OrdinalIgnoreCase)&&!livePricing.Unit.Contains("request",StringComparison.OrdinalIgnoreCase)&&!livePricing.Unit.Contains("audio",StringComparison.OrdinalIgnoreCase))return null;
  var fallback=AudioModelCatalog.Get(options.Model).FallbackPricePerThousandCharacters;var price=livePricing?.UnitPrice??fallback;var text=options.Text.Trim();
  // For Grok voice on Fal, characters are counted on the prompt the request factory builds. An
  // ArgumentException leaves the trimmed text in use.
  if(provider==AIProvider.Fal&&options.Model==AudioModelId.GrokVoice)try{text=AudioGenerationRequestFactory.Create(options).Payload["prompt"] as string??text;}catch(ArgumentException){}
  // Counts text elements (user-perceived characters) rather than UTF-16 units, with at least one,
  // so empty text still costs one character.
  var characters=Math.Max(1,new StringInfo(text).LengthInTextElements);
  var quote=livePricing?.Unit??"1K characters";var unit=quote.ToLowerInvariant();var total=fallback*characters/1000.0;
  // Character units divide by 1000 only when they say per thousand. For example, 0.03 per "1K
  // characters" over 500 characters gives 0.015. Request or audio units charge the flat price. Any
  // other live unit keeps the fallback-based total.
  if(livePricing!=null){if(unit.Contains("char"))total=price*characters/(unit.Contains("1k")||unit.Contains("1000")||unit.Contains("thousand")?1000.0:1);else if(unit.Contains("request")||unit.Contains("audio"))total=price;}
  if(options.Mode==AudioGenerationMode.VoiceClone){
   // Qwen cloning without an existing speaker embedding is charged per minute of voice sample. The
   // selection's duration is preferred. A missing, non-positive or non-finite duration gives null.
   // A 30-second sample on the 1.7B model adds 0.0008*30/60 = 0.0004.
   if(options.Model is AudioModelId.Qwen3Tts06B or AudioModelId.Qwen3Tts17B&&options.SpeakerEmbeddingUrl==null){var duration=options.VoiceSampleSelection?.DurationSeconds??options.VoiceSampleDurationSeconds;if(duration is null or<=0||!double.IsFinite(duration.Value))return null;
    total+=(options.Model==AudioModelId.Qwen3Tts06B?.0007:.0008)*duration.Value/60;}
   else total+=options.Model==AudioModelId.ElevenLabsV3&&options.ClonedVoiceId==null?.5:options.Model==AudioModelId.MinimaxVoiceClone?1.5:0;}
  return new(price,total,livePricing?.Currency??"USD",quote,livePricing!=null,false);
 }
 /// <summary>
 /// Image estimates go to dedicated contracts first, then to live pricing, then to verified rules,
 /// and finally to fixed per-provider tables.
 /// </summary>
 public static GenerationCostEstimate? EstimateImage(AIProvider provider,ImageGenerationOptions options,FalPricingInfo? livePricing=null)
 {
  if(provider==AIProvider.Kie && GptImage26.IsGptImage26Premium(options.Model))return GptImage26.EstimateKie(options);
  if(provider==AIProvider.Fal)return ImageCostEstimator.Estimate(options,livePricing);
  // zero marks pricing that is charged once per request rather than per image: always on
  // WaveSpeed, and on KIE Grok without references. For KIE, the reference-image cost is the
  // verified total minus its base image part, never below zero. For example, a total of 12 with
  // unit 4 and 2 images leaves 4.
  if(livePricing!=null){var zero=provider==AIProvider.WaveSpeed||(provider==AIProvider.Kie&&options.Model==ImageModelId.GrokImagine &&options.ReferenceDataUris.Count==0);var referenceCost=0.0;if(provider==AIProvider.Kie){var paidUnits=KieVerifiedPricing.Image(options);if(paidUnits!=null){referenceCost=Math.Max(0,paidUnits.Total-paidUnits.UnitPrice*(zero?1:Math.Max(1,options.ImageCount)));
    // The reference cost is converted between KIE credits and USD to match the live currency. Any
    // other currency mismatch sets it to 0.
    if(paidUnits.Currency!=livePricing.Currency)referenceCost=paidUnits.Currency=="KIE"&&livePricing.Currency=="USD"?KieModelContract.USD(referenceCost):paidUnits.Currency=="USD"&&livePricing.Currency=="KIE"?referenceCost/KieModelContract.USD(1):0;}}
   return new(livePricing.UnitPrice,livePricing.UnitPrice*(zero?1:Math.Max(1,options.ImageCount))+referenceCost,livePricing.Currency,referenceCost>0?"image + reference images":zero?"request":livePricing.Unit,true,false);}
  if(provider==AIProvider.Kie&&KieVerifiedPricing.Rules(KieModelContract.Get(options.Model)).Count>0) return KieVerifiedPricing.Image(options);
  if(provider==AIProvider.Runware)return RunwareVerifiedPricing31.Image(options);
  if((provider==AIProvider.Replicate||provider==AIProvider.WaveSpeed)&&options.Model==ImageModelId.NanoBananaPro){
   // NanoBananaPro has a flat price per image by resolution. Resolutions other than 1K, 2K or 4K
   // give NaN and then null.
   var unit=options.Resolution.ToUpperInvariant() switch{"1K" or "2K"=>provider==AIProvider.WaveSpeed?.14:.15,"4K"=>provider==AIProvider.WaveSpeed?.24:.3,_=>double.NaN};
   if(!double.IsFinite(unit))return null;return new(unit,unit*Math.Max(1,options.ImageCount),"USD","image",false,false);
  }
  if(provider==AIProvider.Kie){
   // KIE credit prices per image. NanoBananaLite is set to NaN so it returns null. Grok is charged
   // per request when it has no references, and any resolution containing '2' costs 5.
   var unit=options.Model switch{
    ImageModelId.NanoBananaLite=>double.NaN,
    ImageModelId.NanoBanana2=>options.Resolution=="4K"?18.0:options.Resolution=="2K"?12.0:8.0,
    ImageModelId.NanoBananaPro=>options.Resolution=="4K"?24.0:18.0,ImageModelId.GptImage2=>options.Resolution=="4K"?16.0:options.Resolution=="2K"?10.0:6.0,
    ImageModelId.GrokImagine=>options.ReferenceDataUris.Count>0?4.0:options.Resolution.Contains('2')?5.0:4.0,
    _=>double.NaN};if(!double.IsNaN(unit))return new(unit,unit*(options.Model==ImageModelId.GrokImagine&&options.ReferenceDataUris.Count==0?1:Math.Max(1,options.ImageCount)),"KIE",options.Model==ImageModelId.GrokImagine&&options.ReferenceDataUris.Count==0?"request":"image",false,false);return null;}return null;
 }
 /// <summary>
 /// KIE video cost comes from live pricing first, then verified rules, then a credit table. Some
 /// models need the input clip length, and those return null when it is unknown.
 /// </summary>
 private static GenerationCostEstimate? KieVideo(VideoGenerationOptions o, double input, FalPricingInfo? live)
 {
  // When the caller gave no input length, these catalog and Omni models take it from the estimate
  // input context.
  if(input<=0&&(Release262Video.IsKieCatalog(o.Model)||Release262Video.IsKieOmni(o.Model)))input=VideoEstimateInputContext.InputDuration(o);
  // A per-second live unit bills the requested seconds, and these models also bill input seconds.
  // Any other unit bills once. Topaz bills only the input length.
  if(live!=null){var perSecond=live.Unit.Contains("second",StringComparison.OrdinalIgnoreCase);double liveDuration=perSecond?o.Duration:1;if(perSecond){if((VideoGenerationRequestFactory.IsSeedance(o.Model)&&o.Model!=VideoModelId.Seedance15Pro)||o.Model==VideoModelId.MinimaxH3||Wan3Contract.Mode(o.Model)=="references")liveDuration+=Math.Max(0,input);}if(perSecond&&o.Model==VideoModelId.TopazVideoEnhance){if(input<=0)return null;liveDuration=input;}
   if(perSecond&&o.Model==VideoModelId.KlingO3Edit){if(input<=0)return null;liveDuration=input;}
   if(perSecond&&(o.Model==VideoModelId.KieVideoUpscale||(Release262Video.IsKieOmni(o.Model)&&(o.SourceVideoUrl!=null||o.ReferenceVideoUrls?.Count>0))))
    {if(input<=0)return null;liveDuration=input;}
   // For MinimaxH3, whatever the verified quote charges beyond its per-second part is added on top
   // of the live price.
   var extraForTwoFiveCharacterPrompts=0.0;if(o.Model==VideoModelId.MinimaxH3 && KieVerifiedPricing.Video(o,input) is {} fiveSixtyQuote)
    extraForTwoFiveCharacterPrompts=Math.Max(0,fiveSixtyQuote.Total-fiveSixtyQuote.UnitPrice*liveDuration);
   return new(live.UnitPrice,live.UnitPrice*liveDuration+extraForTwoFiveCharacterPrompts,live.Currency,live.Unit,true,false);}
  // Verified rules are checked before the unavailable flag here, which is the reverse of the order
  // in SelectKiePricing.
  if(KieVerifiedPricing.Rules(KieModelContract.Get(o.Model)).Count>0) return KieVerifiedPricing.Video(o,input);
  if(KieVerifiedPricing.PricingUnavailable(KieModelContract.Get(o.Model))) return null;
  // il marks a known input clip, which selects the lower Seedance rates below.
  var a=o.Resolution;var audio=o.NativeAudio;bool il=input>0;var duration=o.Duration;
  // KIE credit table. Entries already multiplied by duration (Kling 2.6, 2.5 Turbo, 2.1, Wan 2.6
  // and 2.5) are per-video prices, and the others are treated as per second by the list below. For
  // example, Kling30 at 1080p with audio is 27 × 5 s = 135. Resolution comparisons here are
  // case-sensitive except for the Hailuo entries.
  var unit=o.Model switch{
   VideoModelId.Kling30 or VideoModelId.Kling30FourK=>a=="4K"?67.0:a=="1080p"?audio?27.0:18.0:audio?20.0:14.0,
   VideoModelId.Kling3Turbo=>a=="1080p"?22.5:18.0,
   VideoModelId.Kling26=>duration*(audio?22.0:11.0),
   VideoModelId.Kling25Turbo=>duration*8.4,
   VideoModelId.Kling21Master=>duration*32.0,
   VideoModelId.Kling21Pro=>duration*10.0,
   VideoModelId.Kling21Standard=>duration*5.0,
   VideoModelId.KlingMotionTransfer=>a=="1080p"?27.0:20.0,
   VideoModelId.Kling26MotionControl=>a=="1080p"?18.0:11.0,
   VideoModelId.KlingAvatarStandard=>8.0,
   VideoModelId.KlingAvatarPro=>16.0,
   VideoModelId.Veo31=>a=="4K"?380.0:a=="1080p"?255.0:250.0,
   VideoModelId.Veo31Fast=>a=="4K"?180.0:a=="1080p"?65.0:60.0,
   VideoModelId.Veo31Lite=>a=="4K"?150.0:a=="1080p"?35.0:30.0,
   VideoModelId.GrokImagine15 or VideoModelId.GrokImagine=>a=="720p"?3.0:1.6,
   VideoModelId.GeminiOmniFlash or VideoModelId.GeminiOmniFlashImage or VideoModelId.GeminiOmniFlashReference or VideoModelId.GeminiOmniFlashEdit=>il?(a=="4K"?252.0:168.0):a=="4K"?(duration>=10?210.0:duration>=8?189.0:duration>=6?168.0:147.0):(duration>=10?126.0:duration>=8?105.0:duration>=6?84.0:63.0),
   VideoModelId.MinimaxHailuo02=>a.ToUpperInvariant()=="768P"?(duration>6?50.0:30.0):(duration>6?20.0:12.0),
   VideoModelId.MinimaxHailuo02Pro=>57.0,
   VideoModelId.Hailuo23Pro=>a.ToUpperInvariant()=="1080P"?80.0:(duration>6?90.0:45.0),
   VideoModelId.Hailuo23Standard=>a.ToUpperInvariant()=="1080P"?50.0:(duration>6?50.0:30.0),
   VideoModelId.RunwayGen4=>a=="1080p"?30.0:(duration>5?30.0:12.0),
   VideoModelId.RunwayAleph=>110.0,
   VideoModelId.Seedance20 or VideoModelId.Seedance20Edit=>a=="4K"?(il?128.0:208.0):a=="1080p"?(il?62.0:102.0):a=="720p"?(il?25.0:41.0):(il?11.5:19.0),
   VideoModelId.Seedance20Fast or VideoModelId.Seedance20FastEdit=>a=="720p"?(il?20.0:33.0):(il?9.0:15.5),
   VideoModelId.Seedance20Mini or VideoModelId.Seedance20MiniEdit=>a=="720p"?(il?12.5:20.5):(il?6.0:9.5),
   VideoModelId.Seedance15Pro=>a=="1080p"?(audio?15.0:7.5):a=="720p"?(audio?7.0:3.5):(audio?3.5:1.75),
   VideoModelId.Wan27 or VideoModelId.Wan27Reference or VideoModelId.Wan27Edit=>a=="1080p"?24.0:16.0,
   VideoModelId.Wan26 or VideoModelId.Wan26VideoEdit=>duration*(a=="1080p"?20.9:14.0),
   VideoModelId.Wan25=>duration*(a=="1080p"?20.0:12.0),
   VideoModelId.Wan22Turbo=>a=="720p"?80.0:a=="580p"?60.0:40.0,
   VideoModelId.Wan22Speech=>a=="720p"?24.0:a=="580p"?18.0:12.0,VideoModelId.Wan22AnimateMove or VideoModelId.Wan22AnimateReplace=>a=="720p"?12.5:a=="580p"?9.5:6.0,_=>double.NaN};
  if(double.IsNaN(unit))return null;
  var per=o.Model is VideoModelId.Kling30 or VideoModelId.KlingMotionTransfer or VideoModelId.GrokImagine15 or VideoModelId.GrokImagine or VideoModelId.Seedance20Fast or VideoModelId.Seedance20 or VideoModelId.Seedance20Mini or VideoModelId.Seedance20FastEdit or VideoModelId.Seedance20Edit or VideoModelId.Seedance20MiniEdit or VideoModelId.Wan27 or VideoModelId.Wan27Reference or VideoModelId.Wan27Edit or VideoModelId.Kling3Turbo or VideoModelId.Kling30FourK or VideoModelId.KlingAvatarStandard or VideoModelId.KlingAvatarPro or VideoModelId.Kling26MotionControl or VideoModelId.Seedance15Pro or VideoModelId.Wan22Speech or VideoModelId.Wan22AnimateMove or VideoModelId.Wan22AnimateReplace ;
  // Per-second models multiply by the requested duration and are labelled "second". All others
  // count as one video.
  return new(unit,unit*(per?duration:1),"KIE",per?"second":"video",false,false);
 }
 private static GenerationCostEstimate?AdditionalVideo(AIProvider provider,VideoGenerationOptions o, double input,FalPricingInfo?live=null)
 {
  // Live pricing multiplies by duration only when its unit contains "second" in lowercase.
  if(live!=null)return new(live.UnitPrice,live.UnitPrice*(live.Unit.Contains("second")?o.Duration:1),live.Currency,live.Unit,true,false);
  if(provider==AIProvider.Runware)return RunwareVerifiedPricing31.Video(o,input);
  if(provider==AIProvider.WaveSpeed)return WaveSpeedVerifiedPricing31.Video(o,input);
  if(provider!=AIProvider.Replicate)return null;
  // Aleph is billed on the input length, capped at 5 seconds, so an 8-second input costs 0.18*5 =
  // 0.9. It returns null with no input.
  if(o.Model==VideoModelId.RunwayAleph)return input>0?new(.18,.18*Math.Min(5,input),"USD","second",false,false):null;
  // known selects the with-input rate tier. Models that set no rate below stay NaN and return
  // null.
  var a=o.Resolution.ToLowerInvariant();var known=input>0;var unit=double.NaN;double units=o.Duration;
  if(VideoGenerationRequestFactory.IsSeedance(o.Model)){var mini=o.Model is VideoModelId.Seedance20Mini or VideoModelId.Seedance20MiniEdit;var fast=o.Model is VideoModelId.Seedance20Fast or VideoModelId.Seedance20FastEdit;
   // Seedance rates per second by tier and resolution. Standard Seedance at an unlisted resolution
   // gives NaN.
   unit=mini?(a=="480p"?(known?.05:.04):(known?.11:.09)):fast?(a=="480p"?(known?.08:.07):(known?.17:.15)):(a=="480p"?(known?.10:.08):a=="720p"?(known?.22:.18):a=="1080p"?(known?.55:.45):a=="4k"?(known?1.25:1.0):double.NaN);
  }else if(o.Model is VideoModelId.Veo31 or VideoModelId.Veo31Fast){unit=a=="4k"?.42:a=="1080p"?(known?.224:(o.NativeAudio?.28:.224)):(known?.168:(o.NativeAudio?.224:.168));if(o.Model==VideoModelId.KlingO3Edit){if(input<=0)return null;units=input;}}
  return double.IsNaN(unit)?null:new(unit,unit*units,"USD","second",false,false);
 }
 /// <summary>
 /// Parses "W:H" into a ratio, falling back to 16:9 for malformed or non-positive parts. For
 /// example, "9:16" gives 0.5625.
 /// </summary>
 private static double Aspect(string aspect){var p=aspect.Split(':');return p.Length==2&&double.TryParse(p[0],out var x)&&double.TryParse(p[1],out var y)&&x>0&&y>0?x/y:16.0/9.0;}

 /// <summary>
 /// Looks up pixel dimensions by aspect and resolution. An unknown aspect uses the 16:9 column and
 /// any resolution other than 480p or 1080p uses the 720p row, so "9:16" at 1080p gives (1080,
 /// 1920).
 /// </summary>
 public static (int Width,int Height) Seedance25Dimensions(string aspect,string resolution)
 {
  var index=Array.IndexOf(new[]{"21:9","16:9","4:3","1:1","3:4","9:16"},aspect);if(index<0)index=1;
  return resolution.ToLowerInvariant() switch
  {
   "480p"=>new[]{(992,432),(864,496),(752,560),(640,640),(560,752),(496,864)}[index],
   "1080p"=>new[]{(2206,946),(1920,1080),(1664,1248),(1440,1440),(1248,1664),(1080,1920)}[index],
   _=>new[]{(1470,630),(1280,720),(1112,834),(960,960),(834,1112),(720,1280)}[index]
  };
 }
}
