/*
 * Wraps one authenticated HTTP client for a Home Assistant REST API and builds the webhook
 * automation that raises the alert. The constructor checks the address, and every later call goes
 * through Request, which adds the bearer token and turns failure statuses into readable
 * exceptions. Entities and PhoneTargets fill the choice lists. Create posts the JSON from
 * Automation, reloads it, checks that the hook is there, and waits for the generated entity. Test
 * fires the webhook and watches the trigger. UpgradeReasonMessage rewrites old templates in place.
 * Call Dispose only after the last request, because the client is shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;

/// <summary>
/// UpgradeReasonMessage matches LegacyMessage character for character. ReasonMessage uses the Jinja
/// default filter with true, so a missing or empty reason shows the fallback text. The shared
/// serializer accepts JSON up to 4194304 characters.
/// </summary>
public sealed class HaConnection : IDisposable { public const string LegacyMessage="{{ trigger.json.process }} stopped on {{ trigger.json.host }} at {{ trigger.json.time }}."; public const string ReasonMessage="{{ trigger.json.process }} on {{ trigger.json.host }}: {{ trigger.json.reason | default('Process stopped', true) }}. {{ trigger.json.time }}"; public static readonly JavaScriptSerializer Json=new JavaScriptSerializer(){MaxJsonLength=4194304};
	public readonly Uri BaseUri; private readonly HttpClient http;
	public HaConnection(string address,string token){string trimmed=address.Trim(); Uri uri; if(!Uri.TryCreate(trimmed.TrimEnd('/')+Backend.NetConstants.ApiPath,UriKind.Absolute,out uri)||(uri.Scheme!=Uri.UriSchemeHttp&&uri.Scheme!=Uri.UriSchemeHttps)||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment)) throw new Exception(Strings.HomeAssistant.InvalidAddress); if(uri.Scheme==Uri.UriSchemeHttp&&!uri.IsLoopback&&!IsPrivateHost(uri.Host)) throw new Exception(Strings.HomeAssistant.CleartextPublicAddress); BaseUri=uri; http=new HttpClient(new HttpClientHandler(){AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(18)}; http.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue(Strings.HomeAssistant.BearerScheme,token.Trim());}
	private static bool IsPrivateHost(string host){
		IPAddress address; if(!IPAddress.TryParse(host,out address)) return host.EndsWith(Strings.HomeAssistant.LocalZoneSuffix,StringComparison.OrdinalIgnoreCase); var bytes=address.GetAddressBytes(); if(bytes.Length==4) return bytes[0]==10||(bytes[0]==172&&bytes[1]>=16&&bytes[1]<=31)||(bytes[0]==192&&bytes[1]==168); return false;}
	/// <summary>
	/// Without an explicit method, a call with no body is a GET and a call with a body is a POST.
	/// The path is resolved against BaseUri. Statuses 401, 403 and 404 get their own messages, and
	/// any other failure includes the number. On success the raw body text is returned.
	/// </summary>
	public async Task<string> Request(string path,string json=null,string method=null){using(var request=new HttpRequestMessage(new HttpMethod(method??(json==null?Strings.HomeAssistant.GetMethod:Backend.NetConstants.PostMethod)),new Uri(BaseUri,path))){if(json!=null) request.Content=new StringContent(json,Encoding.UTF8,Backend.NetConstants.JsonContentType); using(var response=await http.SendAsync(request)){if(!response.IsSuccessStatusCode){int status=(int)response.StatusCode; if(status==401) throw new Exception(Strings.HomeAssistant.InvalidToken); if(status==403) throw new Exception(Strings.HomeAssistant.TokenForbidden); if(status==404) throw new Exception(Strings.HomeAssistant.TargetNotFound); throw new Exception(Strings.HomeAssistant.HomeAssistantRejected+status+Strings.HomeAssistant.RejectedSuffix);} return await response.Content.ReadAsStringAsync();}}}
	public async Task<List<string>> Entities(){
		// This check runs first and its body is thrown away, so a bad address or token fails with
		// Request's message before any states are parsed.
		await Request(Backend.NetConstants.CheckPath);
		// Only ids that start with the binary sensor or input boolean domain constants are kept. A
		// reply that is not a JSON array gives an empty list.
		var states=Json.DeserializeObject(await Request(Backend.NetConstants.StatesPath)) as object[]; var ids=new List<string>(); if(states!=null) foreach(var value in states){var state=value as Dictionary<string,object>; if(state!=null&&state.ContainsKey(Backend.NetConstants.EntityIdField)){var id=state[Backend.NetConstants.EntityIdField].ToString(); if(id.StartsWith(Backend.NetConstants.BinarySensorDomain)||id.StartsWith(Backend.NetConstants.InputBooleanDomain)) ids.Add(id);}} ids.Sort(); return ids;}
	public async Task<List<string>> PhoneTargets(){
		// Only services whose name has the mobile prefix are taken, and only from the notify
		// domain entry. NotifyServicePrefix is added in front, so each result can be passed as the
		// entity argument of Automation's phone branch, which uses it as the action.
		var services=Json.DeserializeObject(await Request(Backend.NetConstants.ServiceListPath)) as object[]; var targets=new List<string>(); if(services!=null) foreach(var value in services){var domain=value as Dictionary<string,object>; if(domain==null||!domain.ContainsKey(Backend.NetConstants.ServiceDomainField)||domain[Backend.NetConstants.ServiceDomainField].ToString()!=Backend.NetConstants.NotifyDomain)continue; var serviceValues=domain[Backend.NetConstants.ServicesField] as Dictionary<string,object>; if(serviceValues!=null) foreach(var name in serviceValues.Keys) if(name.StartsWith(Strings.HomeAssistant.MobileNotificationPrefix)) targets.Add(Strings.HomeAssistant.NotifyServicePrefix+name);} targets.Sort(); return targets;}
	/// <summary>
	/// Every branch uses ReasonMessage. In the last branch, action is treated as a prefix that gets
	/// EntityServiceSuffix appended, and it is aimed at entity.
	/// </summary>
	public static string Automation(string hook,string action,string entity){string message=ReasonMessage;
		object actions;
		if(action==Strings.Main.PersistentAction) actions=new{action=Strings.Automation.PersistentService,data=new{title=Strings.Automation.NotificationTitle,message=message,notification_id=Strings.Automation.NotificationId}};
		else if(action==Strings.Main.PhoneAction) actions=new{action=entity,data=new{title=Strings.Automation.NotificationTitle,message=message}};
		else actions=new{service=action+Strings.Automation.EntityServiceSuffix,target=new{entity_id=entity}};
		// The anonymous objects become JSON keys as written. The webhook trigger accepts POST only
		// and is local only, the automation starts enabled, and it has no conditions.
		return Json.Serialize(new{alias=Strings.Automation.Alias,description=Strings.Automation.Description,mode=Strings.Automation.Mode,initial_state=true,triggers=new[]{new{trigger=Strings.Automation.WebhookTrigger,webhook_id=hook,allowed_methods=new[]{Backend.NetConstants.PostMethod},local_only=true}},conditions=new object[0],actions=new object[]{actions}});}
	/// <summary>
	/// id must be at least six characters long, or Substring throws, because unique_id is built
	/// from its last six. The steps run in order: write the config, reload it, read it back, then
	/// look for the entity.
	/// </summary>
	public async Task<string> Create(string id,string hook,string action,string entity){
		var automation=Json.DeserializeObject(Automation(hook,action,entity)) as Dictionary<string,object>;
		automation[Backend.NetConstants.UniqueIdField]=Strings.Main.AutomationIdPrefix+id.Substring(id.Length-6)+Strings.Main.AutomationIdSuffix;
		var body=Json.Serialize(automation);
		await Request(Backend.NetConstants.AutomationConfigPath+id,body);
		await Request(Backend.NetConstants.ReloadPath,Json.Serialize(new{id=id}));
		var automations=Json.DeserializeObject(await Request(Backend.NetConstants.AutomationConfigPath+id)) as Dictionary<string,object>;
		// A plain substring search of the reread config stands in for locating the webhook
		// trigger.
		if(automations==null || !Json.Serialize(automations).Contains(hook))throw new Exception(Strings.HomeAssistant.CreatedWithoutWebhook);
		// The states are polled up to 24 times with 500 ms between tries, about 12 seconds plus
		// request time, for the entity whose id attribute equals id.
		for(int attempt=0;attempt<24;attempt++){
			var states=Json.DeserializeObject(await Request(Backend.NetConstants.StatesPath)) as object[];
			if(states!=null)foreach(var value in states){
				var state=value as Dictionary<string,object>; if(state==null||!state.ContainsKey(Backend.NetConstants.AttributesField)) continue;
				var attributes=state[Backend.NetConstants.AttributesField] as Dictionary<string,object>; if(attributes==null||!attributes.ContainsKey(Backend.NetConstants.IdField)||attributes[Backend.NetConstants.IdField].ToString()!=id) continue;
				// The entity is switched on only when its state is not StateOn. Its entity id is
				// returned either way.
				var generated=state[Backend.NetConstants.EntityIdField].ToString(); if(state[Backend.NetConstants.StateField].ToString()!=Backend.NetConstants.StateOn) await Request(Backend.NetConstants.AutomationTurnOnPath, Json.Serialize(new{entity_id=generated})); return generated;
			}
			await Task.Delay(500);
		}
		throw new Exception(Strings.HomeAssistant.EntityTimeout);
	}
	/// <summary>
	/// The result is false if no new trigger appears within eight polls of 500 ms each. It throws
	/// if a toggle or service target never reports StateOn.
	/// </summary>
	public async Task<bool> Test(string webhook,string automationEntity,string selectedAction="",string target=""){
		var subject=Json.DeserializeObject(await Request(Backend.NetConstants.EntityStatePath+automationEntity)) as Dictionary<string,object>;
		string previousTriggered=LastTriggered(subject);
		// The probe uses its own client without the bearer header and posts to the full webhook
		// URL. The process, host and time keys match the template's trigger.json fields, and
		// reason is left out so the template falls back to its default.
		using(var probe=new HttpClientHandler(){AllowAutoRedirect=false}) using(var client=new HttpClient(probe){Timeout=TimeSpan.FromSeconds(12)}) using(var probeRequest=new StringContent(Json.Serialize(new{process=Strings.Notifications.WebhookProbe,host=Environment.MachineName,time=DateTime.Now.ToString(Strings.Automation.DeliveryTimeFormat)}),Encoding.UTF8,Backend.NetConstants.JsonContentType)) using(var response=await client.PostAsync(webhook,probeRequest)) {if(!response.IsSuccessStatusCode)throw new Exception(Strings.Notifications.WebhookRejectedPrefix+(int)response.StatusCode+Strings.HomeAssistant.WebhookStatusSuffix);}
		for(int i=0;i<8;i++){
			await Task.Delay(500);
			var current=Json.DeserializeObject(await Request(Backend.NetConstants.EntityStatePath+automationEntity)) as Dictionary<string,object>;
			string triggered=LastTriggered(current);
			// If the value still equals the one read before the probe, this probe has not been
			// handled yet.
			if(triggered==Strings.Main.NotTriggered||triggered==previousTriggered)continue;
			if(selectedAction!=Strings.Main.ToggleAction&&selectedAction!=Strings.Main.ServiceAction)return true;
			// For toggle and service actions, the target's state is checked up to 10 more times,
			// 500 ms apart.
			for(int check=0;check<10;check++){
				var state=Json.DeserializeObject(await Request(Backend.NetConstants.EntityStatePath+target)) as Dictionary<string,object>;
				if(state!=null&&state.ContainsKey(Backend.NetConstants.StateField)&&state[Backend.NetConstants.StateField].ToString()==Backend.NetConstants.StateOn)return true;
				await Task.Delay(500);
			}
			throw new Exception(Strings.Notifications.TargetNotOnPrefix+selectedAction+Strings.Notifications.TargetNotOnSuffix);
		}
		return false;
	}
	/// <summary>
	/// The sentinel comes back for a null state, a missing attributes object, or a missing or null
	/// last-triggered field, so callers compare plain strings.
	/// </summary>
	private static string LastTriggered(Dictionary<string,object> state){if(state==null||!state.ContainsKey(Backend.NetConstants.AttributesField))return Strings.Main.NotTriggered; var attributes=state[Backend.NetConstants.AttributesField] as Dictionary<string,object>; if(attributes==null||!attributes.ContainsKey(Backend.NetConstants.LastTriggeredField)||attributes[Backend.NetConstants.LastTriggeredField]==null)return Strings.Main.NotTriggered; return attributes[Backend.NetConstants.LastTriggeredField].ToString();}
	public Task<string> ReadAutomation(string id){return Request(Backend.NetConstants.AutomationConfigPath+Uri.EscapeDataString(id));}
	public async Task UpgradeReasonMessage(string id,string hook){
		var automation=Json.DeserializeObject(await ReadAutomation(id)) as Dictionary<string,object>;
		if(automation==null){throw new Exception(Strings.Automation.CannotRead);}
		bool hasHook=false;
		object value;
		// If the plural key is present, the legacy key is never checked. A value that is not an
		// array counts as empty, so hasHook stays false.
		if(automation.TryGetValue(Backend.NetConstants.TriggersField,out value)||automation.TryGetValue(Backend.NetConstants.LegacyTriggerField,out value))foreach(var item in value as object[]??new object[0]){var trigger=item as Dictionary<string,object>; if(trigger!=null&&trigger.ContainsKey(Backend.NetConstants.WebhookIdField)&&trigger[Backend.NetConstants.WebhookIdField] as string==hook)hasHook=true;}
		if(!hasHook)throw new Exception(Strings.Automation.StaleReplay);
		bool changed=false;
		// Only messages exactly equal to LegacyMessage are replaced, so messages the user edited
		// are kept.
		if(automation.TryGetValue(Backend.NetConstants.ActionsArrayField,out value)||automation.TryGetValue(Backend.NetConstants.LegacyActionField,out value))foreach(var item in value as object[]??new object[0]){var action=item as Dictionary<string,object>; object message; if(action!=null&&action.TryGetValue(Backend.NetConstants.DataField,out message)){var data=message as Dictionary<string,object>; if(data!=null&&data.ContainsKey(Backend.NetConstants.MessageField)&&data[Backend.NetConstants.MessageField] as string==LegacyMessage){data[Backend.NetConstants.MessageField]=ReasonMessage;changed=true;}}}
		// Nothing is written or reloaded when no message matched.
		if(!changed)return;
		await Request(Backend.NetConstants.AutomationConfigPath+Uri.EscapeDataString(id),Json.Serialize(automation));
		await Request(Backend.NetConstants.ReloadPath,Json.Serialize(new{id=id}));
	}
	/// <summary>
	/// This releases the shared client, and the instance cannot send requests afterwards.
	/// </summary>
	public void Dispose(){http.Dispose();} }
